/*
 * Serves a local HTTP interface built on EmbedIO. The GET /data route switches on the query value
 * "a". Some actions run against local storage through LocalData. Others build a short query
 * string, send it through Remote.DoRemoteCall and pass the remote JSON text straight back. The
 * remaining routes stream binary content: remote covers and logos, local cover images and book
 * files. The remote actions first call Remote.GetRemoteUsrToken so that the LocalData.userkey and
 * LocalData.token read into the URL are current.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using EmbedIO;
using EmbedIO.WebApi;
using EmbedIO.Routing;
using static spiralreadermac.DataClass;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Text;



namespace spiralreadermac
{
	public class Data : WebApiController
	{
		
		/// <summary>
		/// If "a" is missing or matches no case, responseString stays empty, so an empty body is
		/// sent with a JSON content type; "syncMarc" also ends this way.
		/// </summary>
		[Route(HttpVerbs.Get, "/data")]
		public async Task GetData()
		{
			this.Response.ContentType = "application/json";
			String responseString = "";
			NameValueCollection query = this.HttpContext.Request.QueryString;
			string action = query["a"];

			String u = "";
			switch (action) {

				case "login": 

					// The user folder is created before Remote.DoLogin runs, and the login reply
					// is returned as received.
					LocalData.CreateUserFolder();
					responseString = Remote.DoLogin(query["u"], query["p"], query["s"]);

				break;

				case "getremoteitems":
					Remote.GetRemoteUsrToken();
					// Ids and flags from the query are appended as received. A missing parameter
					// concatenates as an empty string, so "&p=" with no value is sent rather than
					// an error raised.
					u = "?a=gUL&i=" + LocalData.userkey + "&p=" + query["prestamo"]+ "&d=" + query["perpetuidad"] + "&v=" + query["vigente"] + "&o=" + query["descargada"] +  "&t=" + LocalData.token;
					// Only the presence of "shelf" matters. Even "shelf=" yields an empty string,
					// not null, and adds the equipment id.
					if(query["shelf"]!= null){
						u += "&q=" + LocalData.equipmentid;
					}
				
				responseString = Remote.DoRemoteCall(u);
				break;

				case "validateCode":
					Remote.GetRemoteUsrToken();
					u = "?a=vCD&i=" + LocalData.userkey + "&c=" + Remote.EncodeUrlValue(query["codigo"]) + "&t=" + LocalData.token ;
					responseString = Remote.DoRemoteCall(u);
					break;

				case "getCode":
					Remote.GetRemoteUsrToken();
					u = "?a=cLC&i=" + LocalData.userkey + "&t=" + LocalData.token + "&ic=" + query["idpromoc"] + "&l="
					                + query["prestamo"] + "&p=" + query["perpetuidad"] + "&n=" + query["nprestamo"] + "&b=" + query["idlibro"] ;
					responseString = Remote.DoRemoteCall(u);
					break;

			    case "getBiblioteca":
					Remote.GetRemoteUsrToken();
					u = "?a=gBU&i=" + LocalData.userkey + "&t=" + LocalData.token;
					responseString = Remote.DoRemoteCall(u);
					break;

				case "getBooksBiblioteca":
					Remote.GetRemoteUsrToken();
					u = "?a=gBBPDF&i=" + LocalData.userkey + "&t=" + LocalData.token + "&c=" + query["idcliente"] + "&o=" + Remote.EncodeUrlValue(query["bibliosearch"]) +
						"&ep=0&p=" + query["page"]+ "&l=" + query["limit"];
					responseString = Remote.DoRemoteCall(u);
					break;

				case "getOffline":
					Remote.GetRemoteUsrToken();
					u = "?a=cLB&i=" + LocalData.userkey + "&t=" + LocalData.token + "&c=" + query["idcliente"] + "&n=" + query["ndias"] + "&b=" + query["idlibro"] ;
					responseString = Remote.DoRemoteCall(u);
					break;

				case "getLicencia":
					// The license is handed to Remote.SaveLibroLocal before the local record is
					// written. Numeric and date fields go through Convert, which turns a missing
					// value into 0 or DateTime.MinValue but throws on text it cannot parse.
					// lastpage always starts at 1.
					Remote.SaveLibroLocal(query["licencia"], query["itemkey"]);
					LocalData.SaveLibroLocal(new LibroLocal {
						idlibro = Convert.ToInt64(query["idlibro"]),
						prestamo = Convert.ToInt32(query["prestamo"]),
						perpetuidad = Convert.ToInt32(query["perpetuidad"]),
						f_licencia = Convert.ToDateTime(query["f_licencia"]),
						licencia = query["licencia"],
						itemkey = query["itemkey"],
						titulo = query["titulo"],
						subtitulo = query["subtitulo"],
						autor = query["autor"],
						editorial = query["editorial"],
						isbn = query["isbn"],
						isbnebook = query["isbnebook"],
						edicion = query["edicion"],
						anio = query["anio"],
						descripcion = query["descripcion"],
						epub = Convert.ToInt32(query["epub"]),
						f_vencimiento = Convert.ToDateTime(query["f_vencimiento"]),
						lastpage = 1 ,
						textenabled = Convert.ToInt32(query["textenabled"]),
						audioenabled = Convert.ToInt32(query["audioenabled"]),
						idioma = query["idioma"],
						citacion = Convert.ToInt32(query["citacion"]),
                        p_copia = Convert.ToInt32(query["p_copia"]),
                        p_impresion = Convert.ToInt32(query["p_impresion"])


				});
					responseString = "{\"success\":true}";
					break;

				case "removelocal":
					LocalData.RemoveUserLocal();
					responseString = "{\"success\":true}";
					break;

				case "listLicencia":
					responseString = LocalData.GetLocalBooks();
					break;

				case "getCitaciones":
					// The "dcc" file for the license holds citation data read as text. A null
					// stream means no such file, and the reply is success false.
					MemoryStream ms = LocalData.GetBookFile(query["licencia"], "dcc");
					if (ms == null)
					{
						responseString = "{\"success\":false}";
						break;
					}
					// The reader consumes the whole stream from its current position, and both
					// reader and stream are closed before the text is returned.
					StreamReader sr = new StreamReader(ms);
					responseString = sr.ReadToEnd();
					sr.Close();
					ms.Close();
					break;

				case "translate":
					Remote.GetRemoteUsrToken();
					u = "?a=tTt&i=" + LocalData.userkey + "&t=" + LocalData.token + "&l=" + query["lang"]  + "&x=" + Remote.EncodeUrlValue(query["text"]);
					responseString = Remote.DoRemoteCall(u);
					break;

				case "savePageLocal":
					// The view time is stored in UTC, and the reply is success true without
					// reading any result from LocalData.
					LocalData.SavePageLocal(new LicenciaPage {licencia = query["licencia"], pageview = Convert.ToInt32(query["page"]), dateview = DateTime.Now.ToUniversalTime()});
					responseString = "{\"success\":true}";

					break;

				case "saveMarcador":
					// The bookmark is saved locally first and then sent to the remote with d=0.
					// The remote reply is discarded, so the client receives success true even if
					// the remote call returns an error.
					LocalData.SaveMarcadorLocal(new LicenciaMarcador {licencia = query["licencia"], page = Convert.ToInt32(query["page"]), datemarcador = DateTime.Now.ToUniversalTime(), texto = query["texto"], etiqueta = query["etiqueta"]});
					Remote.GetRemoteUsrToken();
					u = "?a=uLMarc&l=" + query["licencia"] + "&p=" + query["page"] + "&dt=" + Remote.DtToStringDb(DateTime.Now) + "&txt=" + Remote.EncodeUrlValue(query["texto"]) + "&et=" + Remote.EncodeUrlValue(query["etiqueta"]) + "&d=0" + "&u=" + LocalData.userkey + "&t=" + LocalData.token;
					Remote.DoRemoteCall(u);

					responseString = "{\"success\":true}";

					break;

				case "getLastPage":
					responseString = LocalData.GetlastPage(query["licencia"]);
					break;

				case "getPageMarcador":
					responseString = LocalData.GetMarcadorPage(query["licencia"], query["page"]);
					break;

				case "getAllMarcador":
					responseString = LocalData.GetAllBookmarcador(query["licencia"]);
					break;

				case "removeMarcador":
					responseString = LocalData.RemoveMarcador(Convert.ToInt32( query["id"]));
					break;

				case "removeItem":
					Remote.GetRemoteUsrToken();
					u = "?a=dL&e=" + LocalData.equipmentid + "&l=" + query["licencia"] + "&i=" + LocalData.userkey + "&t=" + LocalData.token;
					responseString = Remote.DoRemoteCall(u);
					// The remote delete reply is overwritten, so the client only sees the result
					// of LocalData.RemoveItem.
					responseString = LocalData.RemoveItem(query["licencia"]);
					break;

				case "usrdata":
					responseString = LocalData.GetusrData();
					break;

				case "uusrdata":
					Remote.GetRemoteUsrToken();
					u = "?a=uUS&u=" + LocalData.userkey + "&t=" + LocalData.token + "&n=" + Remote.EncodeUrlValue(query["nombre"]) + "&p=" + Remote.EncodeUrlValue(query["password"]) + "&x=" + Remote.EncodeUrlValue(query["npassword"]);
					responseString = Remote.DoRemoteCall(u);
					// The remote reply must be JSON with a boolean "success"; local values change
					// only when it is true.
					dynamic uobj = JsonConvert.DeserializeObject(responseString);
					if ((bool)uobj.success)
					{
						// An empty or missing "nombre" or "npassword" keeps the current value, so
						// a request can change one without the other.
						LocalData.nombre = string.IsNullOrEmpty(query["nombre"]) ? LocalData.nombre : query["nombre"];
						LocalData.pass = string.IsNullOrEmpty(query["npassword"]) ? LocalData.pass : query["npassword"];
						if (File.Exists(LocalData.UserLocalFile))
							LocalData.WriteUserLocal(LocalData.username, LocalData.userkey, LocalData.nombre, LocalData.pass, File.ReadAllLines(LocalData.UserLocalFile)[5]);
					}
					break;

				case "gdefnition":
					responseString = Remote.DoOXFORD_Definition(query["word"]);
					break;

				case "checkbook":
					// Only the existence of the "dci" file is tested; the stream is disposed
					// without being read.
					MemoryStream mse = LocalData.GetBookFile(query["licencia"], "dci");
					if(mse != null)
					{
						responseString = "{\"success\":true}";
						mse.Dispose();
					}else
					{
						responseString = "{\"success\":false}";
					}
					break;

				case "getremoteCit":

					Remote.GetRemoteUsrToken();
					u = "?a=gLCit&l=" + query["licencia"] + "&u=" + LocalData.userkey + "&t=" + LocalData.token;
					responseString = Remote.DoRemoteCall(u);
					break;

				case "syncMarc":
					Remote.UpdateLocalMarcadores(query["licencia"]);
					break;

				case "getToken":
					Remote.GetRemoteUsrToken();
					// Token and user key are spliced into the JSON text without escaping.
					responseString ="{\"t\":\"" + LocalData.token + "\", \"u\":\"" + LocalData.userkey + "\"}";
					break;
			}

			await this.HttpContext.SendStringAsync(responseString, "application/json", Encoding.UTF8);


		}

		[Route(HttpVerbs.Get, "/rp/{itemkey}")]
		public async Task GetRemotePortada(string itemkey)
		{

			// No token refresh happens here, so the request uses whatever token LocalData holds at
			// this point. The bytes are copied as received, with no content type set.
			Stream ms = Remote.DoRemoteCallBin("?a=gBP&i=" + LocalData.userkey + "&b=" + itemkey + "&t=" + LocalData.token );


			using (var output = this.HttpContext.OpenResponseStream())
			{

				await ms.CopyToAsync(output);

			}
		}

		[Route(HttpVerbs.Get, "/rl/{logofile}")]
		public async Task GetRemoteBiblioLogo(string logofile)
		{

			// The logo request carries only the file name, with no user key or token.
			Stream ms = Remote.DoRemoteCallBin("?a=gBL&l=" + logofile  );


			using (var output = this.HttpContext.OpenResponseStream())
			{

				await ms.CopyToAsync(output);

			}
		}

		[Route(HttpVerbs.Get, "/lp/{licencia}")]
		public async Task GetLocalPortada(string licencia)
		{

			// The license value becomes the file name under the covers folder. If the PNG is
			// absent, the FileStream constructor throws instead of returning 404.
			string portadafile = Path.Combine(LocalData.AppdirPortadas, licencia + ".png");
			using (FileStream farchivo = new FileStream(portadafile, FileMode.Open, FileAccess.Read))
			{
				using (var output = this.HttpContext.OpenResponseStream())
				{

					await farchivo.CopyToAsync(output);



				}


				farchivo.Close();
			}
		}

		[Route(HttpVerbs.Get, "/f/{licencia}")]
		public async Task GetContentFile(string licencia)
		{
			// The "dcf" file is served as a PDF. A null stream means the book file is absent,
			// which becomes a 404.
			MemoryStream outStream = LocalData.GetBookFile(licencia, "dcf");
			if (outStream == null)
				throw HttpException.NotFound();

			this.HttpContext.Response.ContentType = "application/pdf";


			using (var output = this.HttpContext.OpenResponseStream())
			{

				await outStream.CopyToAsync(output);

			}

			// The memory stream is closed only after the copy to the response has completed.
			outStream.Close();
		}

	}



}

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
		
		[Route(HttpVerbs.Get, "/data")]
		public async Task GetData()
		{
			this.Response.ContentType = "application/json";
			String responseString = "";
			NameValueCollection columns = this.HttpContext.Request.QueryString;
			string action = "";

			action = columns["a"];

			String u = "";
			switch (@action) {

				case "login": 

					LocalData.CreateUserFolder();
					responseString = Remote.DoLogin(columns["u"], columns["p"], columns["s"]);

				break;

				case "getremoteitems":
					Remote.GetRemoteUsrToken();
					u = "?a=gUL&i=" + LocalData.userkey + "&p=" + columns["prestamo"]+ "&d=" + columns["perpetuidad"] + "&v=" + columns["vigente"] + "&o=" + columns["descargada"] +  "&t=" + LocalData.token;
					if(columns["shelf"]!= null){
						u += "&q=" + LocalData.equipmentid;
					}
				
				responseString = Remote.DoRemoteCall(u);
				break;

				case "validateCode":
					Remote.GetRemoteUsrToken();
					u = "?a=vCD&i=" + LocalData.userkey + "&c=" + Remote.EncodeUrlValue(columns["codigo"]) + "&t=" + LocalData.token ;
					responseString = Remote.DoRemoteCall(u);
					break;

				case "getCode":
					Remote.GetRemoteUsrToken();
					u = "?a=cLC&i=" + LocalData.userkey + "&t=" + LocalData.token + "&ic=" + columns["idpromoc"] + "&l="
					                + columns["prestamo"] + "&p=" + columns["perpetuidad"] + "&n=" + columns["nprestamo"] + "&b=" + columns["idlibro"] ;
					responseString = Remote.DoRemoteCall(u);
					break;

			    case "getBiblioteca":
					Remote.GetRemoteUsrToken();
					u = "?a=gBU&i=" + LocalData.userkey + "&t=" + LocalData.token;
					responseString = Remote.DoRemoteCall(u);
					break;

				case "getBooksBiblioteca":
					Remote.GetRemoteUsrToken();
					u = "?a=gBBPDF&i=" + LocalData.userkey + "&t=" + LocalData.token + "&c=" + columns["idcliente"] + "&o=" + Remote.EncodeUrlValue(columns["bibliosearch"]) +
						"&ep=0&p=" + columns["page"]+ "&l=" + columns["limit"];
					responseString = Remote.DoRemoteCall(u);
					break;

				case "getOffline":
					Remote.GetRemoteUsrToken();
					u = "?a=cLB&i=" + LocalData.userkey + "&t=" + LocalData.token + "&c=" + columns["idcliente"] + "&n=" + columns["ndias"] + "&b=" + columns["idlibro"] ;
					responseString = Remote.DoRemoteCall(u);
					break;

				case "getLicencia":
					Remote.SaveLibroLocal(columns["licencia"], columns["itemkey"]);
					LocalData.SaveLibroLocal(new LibroLocal {
						idlibro = Convert.ToInt64(columns["idlibro"]),
						prestamo = Convert.ToInt32(columns["prestamo"]),
						perpetuidad = Convert.ToInt32(columns["perpetuidad"]),
						f_licencia = Convert.ToDateTime(columns["f_licencia"]),
						licencia = columns["licencia"],
						itemkey = columns["itemkey"],
						titulo = columns["titulo"],
						subtitulo = columns["subtitulo"],
						autor = columns["autor"],
						editorial = columns["editorial"],
						isbn = columns["isbn"],
						isbnebook = columns["isbnebook"],
						edicion = columns["edicion"],
						anio = columns["anio"],
						descripcion = columns["descripcion"],
						epub = Convert.ToInt32(columns["epub"]),
						f_vencimiento = Convert.ToDateTime(columns["f_vencimiento"]),
						lastpage = 1 ,
						textenabled = Convert.ToInt32(columns["textenabled"]),
						audioenabled = Convert.ToInt32(columns["audioenabled"]),
						idioma = columns["idioma"],
						citacion = Convert.ToInt32(columns["citacion"]),
                        p_copia = Convert.ToInt32(columns["p_copia"]),
                        p_impresion = Convert.ToInt32(columns["p_impresion"])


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
					MemoryStream ms = LocalData.GetBookFile(columns["licencia"], "dcc");
					if (ms == null)
					{
						responseString = "{\"success\":false}";
						break;
					}
					StreamReader sr = new StreamReader(ms);
					responseString = sr.ReadToEnd();
					sr.Close();
					ms.Close();
					break;

				case "translate":
					Remote.GetRemoteUsrToken();
					u = "?a=tTt&i=" + LocalData.userkey + "&t=" + LocalData.token + "&l=" + columns["lang"]  + "&x=" + Remote.EncodeUrlValue(columns["text"]);
					responseString = Remote.DoRemoteCall(u);
					break;

				case "savePageLocal":
					LocalData.SavePageLocal(new LicenciaPage {licencia = columns["licencia"], pageview = Convert.ToInt32(columns["page"]), dateview = DateTime.Now.ToUniversalTime()});
					responseString = "{\"success\":true}";

					break;

				case "saveMarcador":
					LocalData.SaveMarcadorLocal(new LicenciaMarcador {licencia = columns["licencia"], page = Convert.ToInt32(columns["page"]), datemarcador = DateTime.Now.ToUniversalTime(), texto = columns["texto"], etiqueta = columns["etiqueta"]});
					Remote.GetRemoteUsrToken();
					u = "?a=uLMarc&l=" + columns["licencia"] + "&p=" + columns["page"] + "&dt=" + Remote.DtToStringDb(DateTime.Now) + "&txt=" + Remote.EncodeUrlValue(columns["texto"]) + "&et=" + Remote.EncodeUrlValue(columns["etiqueta"]) + "&d=0" + "&u=" + LocalData.userkey + "&t=" + LocalData.token;
					Remote.DoRemoteCall(u);

					responseString = "{\"success\":true}";

					break;

				case "getLastPage":
					responseString = LocalData.GetlastPage(columns["licencia"]);
					break;

				case "getPageMarcador":
					responseString = LocalData.GetMarcadorPage(columns["licencia"], columns["page"]);
					break;

				case "getAllMarcador":
					responseString = LocalData.GetAllBookmarcador(columns["licencia"]);
					break;

				case "removeMarcador":
					responseString = LocalData.RemoveMarcador(Convert.ToInt32( columns["id"]));
					break;

				case "removeItem":
					Remote.GetRemoteUsrToken();
					u = "?a=dL&e=" + LocalData.equipmentid + "&l=" + columns["licencia"] + "&i=" + LocalData.userkey + "&t=" + LocalData.token;
					responseString = Remote.DoRemoteCall(u);
					responseString = LocalData.RemoveItem(columns["licencia"]);
					break;

				case "usrdata":
					responseString = LocalData.GetusrData();
					break;

				case "uusrdata":
					Remote.GetRemoteUsrToken();
					u = "?a=uUS&u=" + LocalData.userkey + "&t=" + LocalData.token + "&n=" + Remote.EncodeUrlValue(columns["nombre"]) + "&p=" + Remote.EncodeUrlValue(columns["password"]) + "&x=" + Remote.EncodeUrlValue(columns["npassword"]);
					responseString = Remote.DoRemoteCall(u);
					dynamic uobj = JsonConvert.DeserializeObject(responseString);
					if ((bool)uobj.success)
					{
						LocalData.nombre = string.IsNullOrEmpty(columns["nombre"]) ? LocalData.nombre : columns["nombre"];
						LocalData.pass = string.IsNullOrEmpty(columns["npassword"]) ? LocalData.pass : columns["npassword"];
						if (File.Exists(LocalData.UserLocalFile))
							LocalData.WriteUserLocal(LocalData.username, LocalData.userkey, LocalData.nombre, LocalData.pass, File.ReadAllLines(LocalData.UserLocalFile)[5]);
					}
					break;

				case "gdefnition":
					responseString = Remote.DoOXFORD_Definition(columns["word"]);
					break;

				case "checkbook":
					MemoryStream mse = LocalData.GetBookFile(columns["licencia"], "dci");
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
					u = "?a=gLCit&l=" + columns["licencia"] + "&u=" + LocalData.userkey + "&t=" + LocalData.token;
					responseString = Remote.DoRemoteCall(u);
					break;

				case "syncMarc":
					Remote.UpdateLocalMarcadores(columns["licencia"]);
					break;

				case "getToken":
					Remote.GetRemoteUsrToken();
					responseString ="{\"t\":\"" + LocalData.token + "\", \"u\":\"" + LocalData.userkey + "\"}";
					break;
			}

			await this.HttpContext.SendStringAsync(responseString, "application/json", Encoding.UTF8);


		}

		[Route(HttpVerbs.Get, "/rp/{itemkey}")]
		public async Task GetRemotePortada(string itemkey)
		{

			Stream ms = Remote.DoRemoteCallBin("?a=gBP&i=" + LocalData.userkey + "&b=" + itemkey + "&t=" + LocalData.token );


			using (var output = this.HttpContext.OpenResponseStream())
			{

				await ms.CopyToAsync(output);

			}
		}

		[Route(HttpVerbs.Get, "/rl/{logofile}")]
		public async Task GetRemoteBiblioLogo(string logofile)
		{

			Stream ms = Remote.DoRemoteCallBin("?a=gBL&l=" + logofile  );


			using (var output = this.HttpContext.OpenResponseStream())
			{

				await ms.CopyToAsync(output);

			}
		}

		[Route(HttpVerbs.Get, "/lp/{licencia}")]
		public async Task GetLocalPortada(string licencia)
		{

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
			MemoryStream outStream = LocalData.GetBookFile(licencia, "dcf");
			if (outStream == null)
				throw HttpException.NotFound();

			this.HttpContext.Response.ContentType = "application/pdf";


			using (var output = this.HttpContext.OpenResponseStream())
			{

				await outStream.CopyToAsync(output);

			}

			outStream.Close();
		}

	}



}

/*
 * Runs a local HTTP API on EmbedIO. A single GET route dispatches on the query parameter a, and
 * other routes stream covers, book packages and audio entries. Every handler first passes the
 * request's User-Agent to LocalData.ValidateNav and writes no body when it is rejected. Handlers
 * share process-wide state in static LocalData fields such as user key, token, equipment id, the
 * selected local book and posted text, so one request can change what a later one returns. Remote
 * actions build their query strings by concatenation and mostly return the remote reply unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Newtonsoft.Json;
using System.IO;

namespace SpiralReaderWindowsH
{
    public sealed class ApiController : WebApiController
    {

        /// <summary>
        /// Serves every JSON action from the root path. The body stays an empty string for an
        /// unknown or missing a value, and for actions that never set res, such as syncMarc.
        /// </summary>
        [Route(HttpVerbs.Get, "/")]
        public async Task GetData()
        {

            HttpContext.Response.ContentType = "application/json";

            var query = HttpContext.Request.QueryString;
            String res = "";
            string action = query["a"];
            // The SendStringAsync call sits inside this block, so a rejected User-Agent gets no
            // body written at all.
            if (LocalData.ValidateNav(HttpContext.Request.UserAgent))
            {

                switch (action)
                {
                    case "login":
                        // CreateUserFolder runs before DoLogin, so the folder step happens even
                        // when the login then fails; u, p and s are passed on unchanged.
                        LocalData.CreateUserFolder(); 
                        res = Remote.DoLogin(query["u"], query["p"], query["s"]);
                        break;
                    case "getremoteitems":
                        // Each token-using action calls GetRemoteUsrToken before concatenating
                        // LocalData.token, so the token read is the value present after that call.
                        Remote.GetRemoteUsrToken();
                        res = Remote.DoRemoteCall("?a=gUL&i=" + LocalData.userkey + "&p=" + query["prestamo"] + "&d=" + query["perpetuidad"] + "&v=1&o=" + query["descargada"] + "&t=" + LocalData.token + "&q=" + LocalData.equipmentid);
                        break;
                    case "getLicencia":
                        // The local record is written only when Remote.SaveLibroLocal returns
                        // true; otherwise nothing is stored and success false is returned.
                        if (Remote.SaveLibroLocal(query["licencia"], query["itemkey"], query["audiolibro"]))
                        {
                            var epub = Convert.ToInt32(query["epub"]);
                            // A missing numeric parameter becomes 0 and a missing date becomes
                            // DateTime.MinValue, while non-numeric text or an unparsable date
                            // throws FormatException. Dates are parsed with the current culture,
                            // and lastpage always starts at 1 for a newly saved book.
                            LocalData.SaveLibroLocal(new LibroLocal() { idlibro = Convert.ToInt64(query["idlibro"]), ialibrop = Convert.ToInt64(query["ialibrop"]), prestamo = Convert.ToInt32(query["prestamo"]), perpetuidad = Convert.ToInt32(query["perpetuidad"]), f_licencia = Convert.ToDateTime(query["f_licencia"]), licencia = query["licencia"], itemkey = query["itemkey"], titulo = query["titulo"], subtitulo = query["subtitulo"], autor = query["autor"], editorial = query["editorial"], isbn = query["isbn"], isbnebook = query["isbnebook"], edicion = query["edicion"], anio = query["anio"], descripcion = query["descripcion"], epub = epub, f_vencimiento = Convert.ToDateTime(query["f_vencimiento"]), lastpage = 1, textenabled = Convert.ToInt32(query["textenabled"]), audioenabled = Convert.ToInt32(query["audioenabled"]), idioma = query["idioma"], citacion = Convert.ToInt32(query["citacion"]), p_copia = Convert.ToInt32(query["p_copia"]), p_impresion = Convert.ToInt32(query["p_impresion"]) });
                            res = "{\"success\":true}";
                        }
                        else
                            res = "{\"success\":false}";
                        break;
                    case "localbookSet":
                        var licencia = query["licencia"];
                        // Defaults to failure, so a licence with no matching record leaves
                        // LocalData.localbook as it was.
                        res = "{\"success\":false}";
                        using (var db = new LiteDB.LiteDatabase(LocalData.LocalDb))
                        {
                            // Matches on the exact licence string; if several records match, the
                            // first one found is kept.
                            var celem = db.GetCollection<LibroLocal>("libros").Find(x => x.licencia.Equals(licencia));
                            if (celem.Count() > 0)
                            {
                                // The record goes into shared static state, and localbookGet later
                                // serialises this same object.
                                LocalData.localbook = celem.First();

                                res = "{\"success\":true}";
                            }

                        }
                        break;
                    case "localbookGet":
                        // Returns the book chosen by the last successful localbookSet; if the
                        // field is still null, SerializeObject yields the text null.
                        res = JsonConvert.SerializeObject(LocalData.localbook);
                        break;
                    case "removelocal":
                        LocalData.RemoveUserLocal();
                        res = "{\"success\":true}";
                        break;
                    case "listLicencia":
                        res = LocalData.GetLocalBooks();
                        break;
                    case "getCitaciones":
                        // The dcc stream is read whole as text and returned as the body; a null
                        // stream yields success false.
                        MemoryStream fileText = LocalData.GetBookFile(query["licencia"], "dcc");
                        if (fileText == null)
                        {
                            res = "{\"success\":false}";
                            break;
                        }
                        StreamReader reader = new StreamReader(fileText);
                        res = reader.ReadToEnd();
                        reader.Close();
                        fileText.Close();
                        break;
                    case "translate":
                        res = Translate.TranslateText(query["lang"], query["text"]);
                        break;
                    case "news":
                        // Limit and pinned are forwarded as given, and this call carries no user
                        // key or token.
                        res = Remote.DoRemoteCall("?a=gNews&l=" + query["limit"] + "&p=" + query["pinned"]);
                        break;
                    case "savePageLocal":
                        // The view time is taken at save time in UTC; a non-integer page makes
                        // Convert throw before anything is saved.
                        LocalData.SavePageLocal(new LicenciaPage() { licencia = query["licencia"], pageview = Convert.ToInt32(query["page"]), dateview = DateTime.Now.ToUniversalTime() });
                        res = "{\"success\":true}";
                        break;
                    case "saveViewLocal":
                        LocalData.SaveEpubViewLocal(new LicenciaChapterView() { licencia = query["licencia"], filename = query["filename"] });
                        res = "{\"success\":true}";
                        break;
                    case "saveAudioLocal":
                        LocalData.SaveAudioAvance(new AudioAvance() { licencia = query["licencia"], numero = Convert.ToInt32(query["numero"]), seconds = Convert.ToInt32(query["seconds"]) });
                        res = "{\"success\":true}";
                        break;
                    case "saveMarcador":
                        // The bookmark is saved locally with a UTC time, then pushed to the remote
                        // service with DtToStringDb of local time. Only texto and etiqueta go
                        // through EncodeUrlValue. The remote reply is discarded, so the response
                        // reports success whatever that reply says.
                        LocalData.SaveMarcadorLocal(new LicenciaMarcador() { licencia = query["licencia"], page = Convert.ToInt32(query["page"]), datemarcador = DateTime.Now.ToUniversalTime(), texto = query["texto"], etiqueta = query["etiqueta"] });
                        Remote.GetRemoteUsrToken();
                        Remote.DoRemoteCall("?a=uLMarc&l=" + query["licencia"] + "&p=" + query["page"] + "&dt=" + Remote.DtToStringDb(DateTime.Now) + "&txt=" + Remote.EncodeUrlValue(query["texto"]) + "&et=" + Remote.EncodeUrlValue(query["etiqueta"]) + "&d=0&u=" + LocalData.userkey + "&t=" + LocalData.token);
                        res = "{\"success\":true}";
                        break;
                    case "saveEpubMarcador":
                        // Epub bookmarks are saved locally only; no remote call is made here.
                        LocalData.SaveMarcadorEpubLocal(new LicenciaEpubMarcador() { licencia = query["licencia"], filename = query["filename"], datemarcador = DateTime.Now.ToUniversalTime(), texto = query["texto"], etiqueta = query["etiqueta"] });
                        res = "{\"success\":true}";
                        break;
                    case "getLastPage":
                        res = LocalData.GetlastPage(query["licencia"]);
                        break;
                    case "getLastView":
                        res = LocalData.GetLastView(query["licencia"]);
                        break;
                    case "getLastAudio":
                        res = LocalData.GetLastAudioAvance(query["licencia"]);
                        break;
                    case "getPageMarcador":
                        res = LocalData.GetMarcadorPage(query["licencia"], query["page"]);
                        break;
                    case "getAllMarcador":
                        res = LocalData.GetAllBookmarcador(query["licencia"]);
                        break;
                    case "removeMarcador":
                        // A missing id converts to 0 and is passed to RemoveMarcador as such.
                        res = LocalData.RemoveMarcador(Convert.ToInt32(query["id"]));
                        break;
                    case "getEpubMarcador":
                        res = LocalData.GetEpubMarcador(query["licencia"], query["filename"]);
                        break;
                    case "getAllEpubMarcador":
                        res = LocalData.GetAllEpubmarcador(query["licencia"]);
                        break;
                    case "removeEpubMarcador":
                        res = LocalData.RemoveEpubMarcador(Convert.ToInt32(query["id"]));
                        break;
                    case "removeItem":
                        Remote.GetRemoteUsrToken();
                        // The remote deletion runs first, but its reply is overwritten by the
                        // local RemoveItem result, so the client sees only the local outcome.
                        res = Remote.DoRemoteCall("?a=dL&e=" + LocalData.equipmentid + "&l=" + query["licencia"] + "&i=" + LocalData.userkey + "&t=" + LocalData.token);
                        res = LocalData.RemoveItem(query["licencia"]);
                        break;
                    case "deleteAllItem":
                        Remote.GetRemoteUsrToken();
                        // Unlike removeItem, this action touches only the remote service and
                        // returns its reply.
                        res = Remote.DoRemoteCall("?a=rL&e=" + LocalData.equipmentid + "&l=" + query["licencia"] + "&i=" + LocalData.userkey + "&t=" + LocalData.token);
                        break;
                    case "usrdata":
                        res = LocalData.GetusrData();
                        break;
                    case "uusrdata":
                        Remote.GetRemoteUsrToken();
                        res = Remote.DoRemoteCall("?a=uUS&u=" + LocalData.userkey + "&t=" + LocalData.token + "&n=" + Remote.EncodeUrlValue(query["nombre"]) + "&p=" + Remote.EncodeUrlValue(query["password"]) + "&x=" + Remote.EncodeUrlValue(query["npassword"]));
                        dynamic uobj = JsonConvert.DeserializeObject(res);
                        // Local name and password are updated only when the remote reply's success
                        // field is true.
                        if ((bool)uobj.success)
                        {
                            // An empty nombre or npassword keeps the current value, so a name-only
                            // change leaves LocalData.pass as it was.
                            LocalData.nombre = string.IsNullOrEmpty(query["nombre"]) ? LocalData.nombre : query["nombre"];
                            LocalData.pass = string.IsNullOrEmpty(query["npassword"]) ? LocalData.pass : query["npassword"];
                            string ulocal = LocalData.AppdirPath + @"\local\ulocal.dcli";
                            // The user file is rewritten only if it exists, carrying over its
                            // sixth line (index 5); a file with fewer than six lines makes that
                            // index throw.
                            if (File.Exists(ulocal))
                                LocalData.WriteUserLocal(LocalData.username, LocalData.userkey, LocalData.nombre, LocalData.pass, File.ReadAllLines(ulocal)[5]);
                        }
                        break;
                    case "checkbook":
                        // Used only as an existence test for the dci file; the stream is disposed
                        // at once.
                        var fil = LocalData.GetBookFile(query["licencia"], "dci");
                        if (fil != null)
                        {
                            res = "{\"success\":true}";
                            fil.Dispose();
                        }
                        else
                            res = "{\"success\":false}";
                        break;
                    case "getremoteCit":
                        Remote.GetRemoteUsrToken();
                        res = Remote.DoRemoteCall("?a=gLCit&l=" + query["licencia"] + "&u=" + LocalData.userkey + "&t=" + LocalData.token);
                        break;
                    case "syncMarc":
                        // Res stays empty here, so the client receives an empty body.
                        Remote.UpdateLocalMarcadores(query["licencia"]);
                        break;

                    case "getToken":
                        Remote.GetRemoteUsrToken();
                        // The JSON is built by concatenation from the token and user key after the
                        // refresh.
                        res = "{\"t\":\"" + LocalData.token + "\", \"u\":\"" + LocalData.userkey + "\"}";
                        break;
                    case "getEpubIndex":
                        res = EpubContent.GetContentTable(query["licencia"]);
                        break;
                    case "isUserLocal":
                        res = "{\"success\":false}";
                        // The re-login with the saved username and password runs only when a
                        // stored user exists; otherwise the reply stays success false.
                        if (LocalData.GetUserLocal())
                        {
                            dynamic obj = JsonConvert.DeserializeObject(Remote.DoLogin(LocalData.username, LocalData.pass, "1"));
                            // A successful login or the reason no conection both count, so a
                            // stored user is accepted offline. The shared work file, stream and
                            // options are then cleared.
                            if (obj.success == "true" || obj.reason == "no conection")
                            {
                                LocalData.workFile = "";
                                LocalData.workStream = null;
                                LocalData.workOps = "";

                                res = "{\"success\":true}";
                            }
                        }
                        break;
                    case "getRemotePage":
                        Remote.GetRemoteUsrToken();
                        res = Remote.DoRemoteCall("?a=gPTxt&b=" + query["idlibro"] + "&p=" + query["pagina"] + "&i=" + LocalData.userkey + "&t=" + LocalData.token);
                        break;
                    case "getAbookIndex":
                        MemoryStream ms = new MemoryStream();
                        // The package is copied into a fresh MemoryStream and rewound to 0,
                        // because CopyTo leaves the position at the end; a missing package returns
                        // success false.
                        MemoryStream fileExtract = LocalData.GetBookFile(query["licencia"], "dcf");
                        if (fileExtract == null)
                        {
                            res = "{\"success\":false}";
                            break;
                        }
                        fileExtract.CopyTo(ms);
                        fileExtract.Close();
                        ms.Position = 0;

                        System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(ms);
                        // The entry name comes from ialibrop, so ialibrop=42 reads 42.json. A
                        // missing entry makes GetEntry return null and the Open call throw.
                        System.IO.Stream stream = archive.GetEntry(query["ialibrop"] + ".json").Open();
                        res = new StreamReader(stream).ReadToEnd();

                        stream.Close();
                        stream.Dispose();
                        archive.Dispose();

                        ms.Close();
                        ms.Dispose();
                        break;
                    case "ValidateLic":
                        res = "{\"success\":true}";
                        // Success true is the default. When the re-login does not report success,
                        // the licence is reported valid without asking the remote service; only
                        // after a successful login does the vL reply decide.
                        dynamic lobj = JsonConvert.DeserializeObject(Remote.DoLogin(LocalData.username, LocalData.pass, "1"));
                        if (lobj.success == "true")
                        {
                            Remote.GetRemoteUsrToken();                            
                            res = Remote.DoRemoteCall("?a=vL&l=" + query["licencia"] + "&i=" + LocalData.userkey + "&t=" + LocalData.token);
                        }
                        break;
                    case "validateCode":
                        Remote.GetRemoteUsrToken();
                        // Only the code value is URL-encoded; user key and token are inserted as
                        // they are.
                        res = Remote.DoRemoteCall("?a=vCD&i=" + LocalData.userkey + "&c=" + Remote.EncodeUrlValue(query["codigo"]) + "&t=" + LocalData.token);
                        break;
                    case "getCode":
                        Remote.GetRemoteUsrToken();
                        res = Remote.DoRemoteCall("?a=cLC&i=" + LocalData.userkey + "&t=" + LocalData.token + "&ic=" + query["idpromoc"] + "&l=" + query["prestamo"] + "&p=" + query["perpetuidad"] + "&n=" + query["nprestamo"] + "&b=" + query["idlibro"]);
                        break;
                }
            await HttpContext.SendStringAsync(res, "application/json", Encoding.UTF8);
            }
        }


        /// <summary>
        /// Stores the posted language and text in shared LocalData fields, replacing earlier
        /// values, and answers success for any accepted request.
        /// </summary>
        [Route(HttpVerbs.Post, "/raudio")]
        public async Task RegAudio([FormField] string lang, [FormField] string texto)
        {
            if (LocalData.ValidateNav(HttpContext.Request.UserAgent))
            {
                string jsonString = "{\"success\":true}";
                LocalData.lang = lang;
                LocalData.longText = texto;
                await HttpContext.SendStringAsync(jsonString, "application/json", Encoding.UTF8);
            }
        }

        [EmbedIO.Routing.Route(HttpVerbs.Get, "/rp/{itemkey}")]
        public async Task GetRemotePortada(string itemkey)
        {
            if (LocalData.ValidateNav(HttpContext.Request.UserAgent))
            {
                // Cover bytes from the remote gBP call are streamed straight into the response,
                // compressed when the client accepts it.
                Stream st = Remote.DoRemoteCallBin("?a=gBP&i=" + LocalData.userkey + "&b=" + itemkey + "&t=" + LocalData.token);
                using (var ms = HttpContext.OpenResponseStream(preferCompression: true))
                    await st.CopyToAsync(ms);
            }
        }

        [EmbedIO.Routing.Route(HttpVerbs.Get, "/ra/{itemkey}")]
        public async Task GetRemoteAudioPortada(string itemkey)
        {
            if (LocalData.ValidateNav(HttpContext.Request.UserAgent))
            {
                // Same flow as the cover route, but uses the remote GAP action for the audio-book
                // cover.
                Stream st = Remote.DoRemoteCallBin("?a=GAP&i=" + LocalData.userkey + "&b=" + itemkey + "&t=" + LocalData.token);
                using (var ms = HttpContext.OpenResponseStream(preferCompression: true))
                    await st.CopyToAsync(ms);
            }
        }

        [EmbedIO.Routing.Route(HttpVerbs.Get, "/lp/{licencia}")]
        public async Task GetLocalPortada(string licencia)
        {
            if (LocalData.ValidateNav(HttpContext.Request.UserAgent))
            {
                // Empty names, invalid file-name characters and either slash give 404, so the name
                // stays a single file name inside AppdirPortadas; for example, licencia abc maps
                // to AppdirPortadas\abc.png.
                if (string.IsNullOrEmpty(licencia)
                    || licencia.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    || licencia.IndexOfAny(new[] { '/', '\\' }) >= 0)
                    throw HttpException.NotFound();
                string filpath = LocalData.AppdirPortadas + "\\" + licencia + ".png";
                // A cover file that does not exist makes this FileStream constructor throw
                // FileNotFoundException.
                using (FileStream farchivo = new FileStream(filpath, FileMode.Open, FileAccess.Read))
                {
                    using (var ms = HttpContext.OpenResponseStream(preferCompression: true))
                        await farchivo.CopyToAsync(ms);
                    farchivo.Close();
                }
            }
        }

        [EmbedIO.Routing.Route(HttpVerbs.Get, "/f/{licencia}")]
        public async Task GetContentFile(string licencia)
        {
            if (LocalData.ValidateNav(HttpContext.Request.UserAgent))
            {
                // The raw dcf package bytes are streamed unchanged; a null stream gives 404.
                MemoryStream outStream = LocalData.GetBookFile(licencia, "dcf");
                if (outStream == null)
                    throw HttpException.NotFound();
                using (var ms = HttpContext.OpenResponseStream(preferCompression: true))
                    await outStream.CopyToAsync(ms);
                outStream.Close();
            }
        }

        [EmbedIO.Routing.Route(HttpVerbs.Get, "/ep/{licencia}")]
        public async Task GetEpubFile(string licencia)
        {
            if (LocalData.ValidateNav(HttpContext.Request.UserAgent))
            {
                MemoryStream ms = new MemoryStream();
                MemoryStream fileExtract;

                fileExtract = LocalData.GetBookFile(licencia, "dcf");
                if (fileExtract == null)
                    throw HttpException.NotFound();
                fileExtract.CopyTo(ms);
                fileExtract.Close();
                ms.Position = 0;

                // The whole package is copied, rewound and handed to GetBase64, and the resulting
                // text goes out as text/plain.
                string outString = Remote.GetBase64(ms);

                ms.Close();

                await HttpContext.SendStringAsync(outString, "text/plain", Encoding.UTF8);
            }
        }




        [EmbedIO.Routing.Route(HttpVerbs.Get, "/au/{licencia}")]
        public async Task GetAudioFile(string licencia, string audiofile)
        {
            if (LocalData.ValidateNav(HttpContext.Request.UserAgent))
            {

                MemoryStream ms = new MemoryStream();
                MemoryStream fileExtract = LocalData.GetBookFile(licencia, "dcf");
                if (fileExtract == null)
                    throw HttpException.NotFound();
                fileExtract.CopyTo(ms);
                fileExtract.Close();
                ms.Position = 0;


                var archive = new System.IO.Compression.ZipArchive(ms);
                // The zip entry comes from the f query parameter, so /au/L?f=01.mp3 streams entry
                // 01.mp3 from licence L's package. A missing f or entry makes GetEntry return null
                // and Open throw.
                var streamFile = archive.GetEntry(HttpContext.Request.QueryString["f"]).Open();
                using (var sms = HttpContext.OpenResponseStream(preferCompression: true))
                    await streamFile.CopyToAsync(sms);

                streamFile.Close();


                ms.Close();
                ms.Dispose();
                streamFile.Dispose();
            }
        }


    }
}

/*
 * Wraps HTTP calls to a book web service and a dictionary API, plus helpers that format values for
 * those calls. The string-returning calls give back the response body, and on any exception they
 * return a small JSON object with success false and the exception message, so callers can parse
 * the result either way. DoLogin fills the shared LocalData fields that later calls read. Each
 * bookmark sync or book download first refreshes LocalData.token through GetRemoteUsrToken and
 * sends it with the request. Remote bookmarks are merged into the local LiteDB store, and book
 * files and cover images are written into the app folders.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using static spiralreadermac.DataClass;
using LiteDB;
using Newtonsoft.Json;
using System.Linq;



namespace spiralreadermac
{
    public class Remote
    {

        /// <summary>
        /// Query strings passed to DoRemoteCall and DoRemoteCallBin start with "?" and are appended
        /// straight onto this base.
        /// </summary>
        public readonly static string WebService = Environment.GetEnvironmentVariable("SPIRAL_WEBSERVICE") ?? "https://books.example/ws/";
        static string BaseWebURL = "https://books.example/";
        public readonly static string URLregistro = BaseWebURL + "Nusr.aspx";
        public readonly static string URLPass = BaseWebURL + "Opass.aspx";
        static string URL_OxfordApi = Environment.GetEnvironmentVariable("SPIRAL_DICTIONARY") ?? "https://od-api.oxforddictionaries.com:443/api/v2/entries/";
        static string OXFORD_appid = "YOUR_OXFORD_APP_ID";
        static string OXFORD_key = "YOUR_OXFORD_APP_KEY";




        /// <summary>
        /// Looks up a word under the "es/" path with a 12-second timeout and returns the raw JSON
        /// body, or the same failure JSON shape that DoRemoteCall produces.
        /// </summary>
        public static string DoOXFORD_Definition(string definition)
        {
            string result = "";
            try
            {
                //we create the webrequest object and fill the values of the header properties,
                //content type, method, accept, and the custom property we created (appId and appKey):
                WebRequest request = WebRequest.Create(URL_OxfordApi + "es/" + EncodeUrlValue(definition) + "?fields=definitions&strictMatch=false");
                request.Method = "GET";
                request.Timeout = 12000;
                request.ContentType = "application/json";
                request.Headers.Add("app_id", OXFORD_appid);
                request.Headers.Add("app_key", OXFORD_key);
                Stream s = request.GetResponse().GetResponseStream();
                StreamReader Reader = new StreamReader(s);
                result = Reader.ReadToEnd();
                Reader.Close();
            }
            catch (Exception ex)
            {
                result = "{\"success\":false,\"error\":\"" + ex.Message + "\" }";
            }

            return result;
        }


      

        /// <summary>
        /// Runs a GET against WebService plus the query and returns the whole body as text. Callers
        /// cast the parsed result's success field, which works for both real replies and the
        /// fallback object built in the catch.
        /// </summary>
        public static string DoRemoteCall(string qstring)
        {
            string result = "";
            try
            {
                WebRequest request = WebRequest.Create(WebService + qstring);
                Stream s = request.GetResponse().GetResponseStream();
                StreamReader Reader = new StreamReader(s);
                result = Reader.ReadToEnd();
                Reader.Close();
                Reader.Dispose();
            }
            catch (Exception ex)
            {
                result = "{\"success\":false,\"error\":\"" + ex.Message + "\" }";
            }
            return result;
        }
        /// <summary>
        /// Unlike DoRemoteCall, network errors propagate here, and the caller owns the returned
        /// response stream and must dispose it.
        /// </summary>
        public static Stream DoRemoteCallBin(string qstring)
        {
            WebRequest request = WebRequest.Create(WebService + qstring);
            Stream s = request.GetResponse().GetResponseStream();
            return s;
        }
        /// <summary>
        /// Depends on LocalData.userkey and LocalData.pass, which DoLogin sets. It records the
        /// local time the token was fetched.
        /// </summary>
        public static void GetRemoteUsrToken()
        {
            dynamic result_json = JsonConvert.DeserializeObject(Remote.DoRemoteCall("?a=gTU&i=" + EncodeUrlValue(LocalData.userkey) + "&p=" + EncodeUrlValue(LocalData.pass)));
            LocalData.token = result_json.token;
            LocalData.lastTokenDate = DateTime.Now;
        }
        /// <summary>
        /// Returns a JSON string, not a bool. A service failure, including DoRemoteCall's error
        /// fallback, yields "no conection". Zero matching records yields "invalid login". Otherwise
        /// only the first record is used.
        /// </summary>
        public static string DoLogin(string username, string pass, string save)
        {
            string result = "{\"success\":true}";
            dynamic result_json = JsonConvert.DeserializeObject(Remote.DoRemoteCall("?a=gLU&username=" + EncodeUrlValue(username) + "&pass=" + EncodeUrlValue(pass)));
            if ((bool)result_json.success)
            {

                if (Convert.ToInt32(result_json.totalrs) > 0)
                {
                    string userkey = result_json.rs[0].userkey;
                    string nombre = result_json.rs[0].nombre;
                    LocalData.WriteUserLocal(username, userkey, nombre, pass, save);
                    LocalData.userkey = userkey;
                    LocalData.pass = pass;
                    LocalData.nombre = nombre;
                    LocalData.username = username;
                    // This id is sent later as the e parameter when a book is downloaded in
                    // SaveLibroLocal.
                    LocalData.equipmentid = LocalData.GetProcId();
                    LocalData.logged = true;
                }
                else
                {
                    result = "{\"success\":false,\"reason\":\"invalid login\"}";
                }
            }
            else
            {
                result = "{\"success\":false,\"reason\":\"no conection\"}";
            }
            return result;
        }
        public static void UpdateLocalMarcadores(string licencia)
        {
            GetRemoteUsrToken(); // by default

            dynamic result_json = JsonConvert.DeserializeObject(Remote.DoRemoteCall("?a=gLMarc&l=" + EncodeUrlValue(licencia) + "&u=" + EncodeUrlValue(LocalData.userkey) + "&t=" + LocalData.token));
            if ((bool)result_json.success)
            {

                // The loop trusts totalrs, so rs must contain at least that many entries.
                int Totalrs = result_json.totalrs;
                for (int i = 0; i < Totalrs; i++)
                {
                    LicenciaMarcador marca = new LicenciaMarcador();
                    marca.page = result_json.rs[i].page;
                    marca.licencia = licencia;
                    marca.datemarcador = result_json.rs[i].datemarcador;
                    marca.texto = result_json.rs[i].texto;
                    marca.etiqueta = result_json.rs[i].etiqueta;
                    CompareLocalMarc(marca);
                }
            }



        }
        /// <summary>
        /// Treats a bookmark as already stored when license, page and text all match. Date and
        /// label are ignored, so a remote copy that differs only in those is neither inserted nor
        /// used to update the local one. The database is opened once per bookmark.
        /// </summary>
        static void CompareLocalMarc(LicenciaMarcador remote)
        {
            string licencia = remote.licencia;
            using (var db = new LiteDatabase(LocalData.LocalDb))
            {
                var marcadores = db.GetCollection<LicenciaMarcador>("licenciamarcadores");
                if (marcadores.Find(x => x.licencia.Equals(licencia)).Where(t => t.page == remote.page && t.licencia == licencia && t.texto == remote.texto).Count() == 0) // no exist only insert
                    marcadores.Insert(remote);
            }
        }
        /// <summary>
        /// Saves the book as licencia plus ".dcmf" in AppdirPath and its cover as licencia plus
        /// ".png" in AppdirPortadas. FileMode.Create overwrites any earlier copy. A network error
        /// propagates from DoRemoteCallBin before the target file is created.
        /// </summary>
        public static void SaveLibroLocal(string licencia, string itemkey)
        {

            GetRemoteUsrToken(); // Renew token by default

            using (Stream sfile = Remote.DoRemoteCallBin("?a=gBook&l=" + EncodeUrlValue(licencia) + "&e=" + LocalData.equipmentid + "&t=" + LocalData.token
                                                  + "&i=" + EncodeUrlValue(LocalData.userkey) + "&s=" + "MacOS"))
            using (var newFileStream = new System.IO.FileStream(System.IO.Path.Combine(LocalData.AppdirPath, licencia + ".dcmf"), System.IO.FileMode.Create))
            {
                sfile.CopyTo(newFileStream);
                sfile.Close();
                sfile.Dispose();
                newFileStream.Close();

                newFileStream.Dispose();
            }

            // The token is fetched again so the cover request sends a fresh one.
            GetRemoteUsrToken(); // by default
            using (Stream spic = Remote.DoRemoteCallBin("?a=gBP&i=" + EncodeUrlValue(LocalData.userkey) + "&b=" + EncodeUrlValue(itemkey) + "&t=" + LocalData.token))
            using (var newFileStream2 = new System.IO.FileStream(System.IO.Path.Combine(LocalData.AppdirPortadas, licencia + ".png"), System.IO.FileMode.Create))
            {
                spic.CopyTo(newFileStream2);
                spic.Close();
                spic.Dispose();
                newFileStream2.Close();
                newFileStream2.Dispose();
            }
        }
        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added in front of
        /// each quote is not doubled again. For example, a"b becomes a\"b and a\b becomes a\\b. A
        /// null input is returned as null.
        /// </summary>
        public static string cleanCadService(string cadena)
        {
            if (cadena != null)
            {
                cadena = cadena.Replace("'", "'");
                cadena = cadena.Replace(@"\", @"\\");
                cadena = Regex.Replace(cadena, "\"", "\\\"");
            }
            return cadena;
        }
        /// <summary>
        /// Produces year/month/day hour:minute:second with two-digit fields and a 24-hour clock.
        /// For example, hour 7 and minute 5 appear as "07:05".
        /// </summary>
        public static string DtToStringDb(DateTime dt)
        {

            return dt.Year.ToString() + "/" + fillZero(dt.Month) + "/" + fillZero(dt.Day) + " " + fillZero(dt.Hour) + ":" + fillZero(dt.Minute) + ":" + fillZero(dt.Second);
        }

        /// <summary>
        /// Null becomes an empty parameter. Escaping keeps characters such as &amp; and = from
        /// splitting the query, so "a b&amp;c" becomes "a%20b%26c".
        /// </summary>
        internal static string EncodeUrlValue(string value)
        {
            return value == null ? "" : Uri.EscapeDataString(value);
        }

        /// <summary>
        /// Pads single digits with one leading zero, so 7 becomes "07" while 12 stays "12".
        /// </summary>
        static string fillZero(int number)
        {
            string result = number.ToString();
            if (number < 10)
            {
                result = "0" + number.ToString();
            }
            return result;
        }



    }
}

/*
 * Talks to the book web service through plain GET requests, each built by appending a query string
 * to WebService. DoRemoteCall reads the reply as JSON text, and DoRemoteCallBin returns the raw
 * stream. Calls that need authority first run GetRemoteUsrToken, which stores a fresh token in
 * LocalData from the user key and password, so DoLogin must already have set those. Downloaded
 * books and covers go into the local app folders, and remote bookmarks are merged into the LiteDB
 * collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using LiteDB;
using Newtonsoft.Json;

namespace SpiralReaderWindowsH
{
    public class Remote
    {

        /// <summary>
        /// The base URL is read once, when the class is first used; query strings are appended to
        /// it unchanged.
        /// </summary>
        public readonly static string WebService = Environment.GetEnvironmentVariable("SPIRAL_WEBSERVICE") ?? "https://books.example/ws/";

        public static string DoRemoteCall(string qstring)
        {
            // Any failure, including an HTTP error status that makes GetResponse throw, becomes a
            // JSON object with success false, so callers can always read success from the result.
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
        /// Unlike DoRemoteCall, exceptions pass through and the caller owns the open response
        /// stream; SaveLibroLocal catches these failures.
        /// </summary>
        public static Stream DoRemoteCallBin(string qstring)
        {
            WebRequest request = WebRequest.Create(WebService + qstring);
            Stream s = request.GetResponse().GetResponseStream();
            return s;
        }
        /// <summary>
        /// Asks the service (a=gTU) for a token using the stored user key and password, then keeps
        /// the token and the time it was fetched in LocalData.
        /// </summary>
        public static void GetRemoteUsrToken()
        {
            dynamic result_json = JsonConvert.DeserializeObject(Remote.DoRemoteCall("?a=gTU&i=" + EncodeUrlValue(LocalData.userkey) + "&p=" + EncodeUrlValue(LocalData.pass)));
            LocalData.token = result_json.token;
            LocalData.lastTokenDate = DateTime.Now;
        }
        /// <summary>
        /// Returns JSON instead of throwing: success when the service found the user, otherwise a
        /// reason. On success the credentials go to the local user file first, then into LocalData,
        /// which also marks the user as logged in and refreshes the equipment id.
        /// </summary>
        public static string DoLogin(string username, string pass, string save)
        {
            string result = "{\"success\":true}";
            dynamic result_json = JsonConvert.DeserializeObject(Remote.DoRemoteCall("?a=gLU&username=" + EncodeUrlValue(username) + "&pass=" + EncodeUrlValue(pass)));
            if ((bool)result_json.success)
            {
                // totalrs zero with success true means the credentials were rejected.
                if (Convert.ToInt32(result_json.totalrs) > 0)
                {
                    string userkey = result_json.rs[0].userkey;
                    string nombre = result_json.rs[0].nombre;
                    LocalData.WriteUserLocal(username, userkey, nombre, pass, save);
                    LocalData.userkey = userkey;
                    LocalData.pass = pass;
                    LocalData.nombre = nombre;
                    LocalData.username = username;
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
                // A false success comes either from the service or from DoRemoteCall's own failure
                // object, and both are reported as no connection.
                result = "{\"success\":false,\"reason\":\"no conection\"}";
            }
            return result;
        }
        /// <summary>
        /// Fetches the licence's bookmarks (a=gLMarc) with a fresh token and passes each one to
        /// CompareLocalMarc, so only new ones are stored; local bookmarks the service lacks are
        /// kept.
        /// </summary>
        public static void UpdateLocalMarcadores(string licencia)
        {
            GetRemoteUsrToken();

            dynamic result_json = JsonConvert.DeserializeObject(Remote.DoRemoteCall("?a=gLMarc&l=" + EncodeUrlValue(licencia) + "&u=" + EncodeUrlValue(LocalData.userkey) + "&t=" + LocalData.token));
            if ((bool)result_json.success)
            {
                // totalrs is the number of rows to read from rs; zero adds nothing.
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
        /// Each call opens and closes LocalDb, so syncing n bookmarks opens the database n times.
        /// </summary>
        static void CompareLocalMarc(LicenciaMarcador remote)
        {
            string licencia = remote.licencia;
            using (var db = new LiteDatabase(LocalData.LocalDb))
            {
                var marcadores = db.GetCollection<LicenciaMarcador>("licenciamarcadores");
                // A remote bookmark is inserted only when no stored row has the same licence, page and text.
                if (marcadores.Find(x => x.licencia.Equals(licencia)).Where(t => t.page == remote.page && t.licencia == licencia && t.texto == remote.texto).Count() == 0)
                    marcadores.Insert(remote);
            }
        }
        /// <summary>
        /// Downloads the book to {licencia}.dcmf in the app folder and then its cover to
        /// {licencia}.png in the covers folder, each with a freshly fetched token. Any exception
        /// returns false; a book already written stays on disk even if the cover download fails.
        /// </summary>
        public static bool SaveLibroLocal(string licencia, string itemkey, string audiolibro)
        {
            try
            {
                GetRemoteUsrToken();

                // The request carries this machine's equipment id. The book's parts are later
                // decrypted with a key salted by that id, so LocalData.equipmentid must hold the
                // same id when the book is opened.
                using (Stream sfile = Remote.DoRemoteCallBin("?a=gBook&l=" + EncodeUrlValue(licencia) + "&e=" + LocalData.equipmentid + "&t=" + LocalData.token
                                                      + "&i=" + EncodeUrlValue(LocalData.userkey) + "&s=" + "Windows"))
                using (var newFileStream = new FileStream(Path.Combine(LocalData.AppdirPath, licencia + ".dcmf"), FileMode.Create))
                {
                    sfile.CopyTo(newFileStream);
                    sfile.Close();
                    newFileStream.Close();
                }

                // An audiobook's cover comes from GAP, every other book's from gBP.
                string cover = audiolibro == "1" ? "GAP" : "gBP";
                GetRemoteUsrToken();
                using (Stream spic = Remote.DoRemoteCallBin("?a=" + cover + "&i=" + EncodeUrlValue(LocalData.userkey) + "&b=" + EncodeUrlValue(itemkey) + "&t=" + LocalData.token))
                using (var newFileStream2 = new FileStream(Path.Combine(LocalData.AppdirPortadas, licencia + ".png"), FileMode.Create))
                {
                    spic.CopyTo(newFileStream2);
                    spic.Close();
                    newFileStream2.Close();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static string DtToStringDb(DateTime dt)
        {
            // Example: 5 March 2024 at 9:07:03 gives "2024/03/05 09:07:03".
            return dt.Year.ToString() + "/" + fillZero(dt.Month) + "/" + fillZero(dt.Day) + " " + fillZero(dt.Hour) + ":" + fillZero(dt.Minute) + ":" + fillZero(dt.Second);
        }

        /// <summary>
        /// ToArray copies every byte written, whatever the stream's Position.
        /// </summary>
        public static string GetBase64(MemoryStream ms)
        {
            return Convert.ToBase64String(ms.ToArray());
        }

        internal static string EncodeUrlValue(string value)
        {
            // Null becomes an empty value and anything else is percent-encoded; for example, "a
            // b&c" gives "a%20b%26c".
            return value == null ? "" : Uri.EscapeDataString(value);
        }

        /// <summary>
        /// Pads single digits to two characters: 7 gives "07", and 12 stays "12".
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

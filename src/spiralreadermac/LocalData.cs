/*
 * Keeps the Mac reader's state in memory and on disk. Static properties hold the signed-in user,
 * the token and the equipment id, and the other members read and write them. The login is saved as
 * an encrypted text file, books and bookmarks live in a LiteDB file, and each book is a zip of
 * encrypted parts under SpiralDocs. Opening a book needs userkey and equipmentid set first,
 * because DecryptFile derives its key from both; RemoveMarcador also uses token and userkey when
 * it tells the service.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using LiteDB;
using Newtonsoft.Json;
using static spiralreadermac.DataClass;

namespace spiralreadermac
{
    // The Mac program's local data: the saved login, the SpiralDocs folder with its books and covers, and the
    // LiteDB database, as the Windows program keeps them.
    public class LocalData
    {
        /// <summary>
        /// Everything lives under Documents/SpiralDocs; the static constructor creates this folder
        /// and Portadas before any other member runs.
        /// </summary>
        public static readonly string AppdirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SpiralDocs");
        public static readonly string AppdirPortadas = Path.Combine(AppdirPath, "Portadas");
        public static readonly string LocalDb = Path.Combine(AppdirPath, "Db.db");
        /// <summary>
        /// The saved login sits in a local subfolder, which WriteUserLocal creates on demand
        /// because CreateUserFolder doesn't.
        /// </summary>
        internal static readonly string UserLocalFile = Path.Combine(AppdirPath, "local", "ulocal.dcli");
        /// <summary>
        /// The fixed passphrase, salt and IV shared by Encrypt and Decrypt; changing any of them
        /// makes existing login files unreadable. VIKey's ASCII bytes are the IV, so there must be
        /// 16 of them, one AES block.
        /// </summary>
        private static readonly string PasswordHash = "PASSWORD_HASH_PLACEHOLDER";
        private static readonly string SaltKey = "SALT_KEY_PLACEHOLDER";
        private static readonly string VIKey = "IV_PLACEHOLDER16";

        // The program makes its SpiralDocs folder when it first touches its local data (ViewDidLoad's GetProcId).
        static LocalData()
        {
            CreateUserFolder();
        }

        public static string userkey { get; set; }
        public static string nombre { get; set; }
        public static string username { get; set; }
        public static string equipmentid { get; set; }
        public static string pass { get; set; }
        public static bool logged { get; set; }
        public static DateTime lastTokenDate { get; set; }
        public static string token { get; set; }

        /// <summary>
        /// AES in CBC mode. The key is 32 bytes from PBKDF2 over the fixed passphrase and salt (the
        /// default 1000 rounds), and the IV is fixed, so equal inputs always give equal output.
        /// Zero padding fills the last block: "abc" becomes 16 bytes, which is 24 base64
        /// characters.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] keybytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
            ICryptoTransform cTransform = symmetricKey.CreateEncryptor(keybytes, Encoding.ASCII.GetBytes(VIKey));
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, cTransform, CryptoStreamMode.Write);
            cs.Write(plainTextBytes, 0, plainTextBytes.Length);
            cs.FlushFinalBlock();

            byte[] cipherTextBytes = ms.ToArray();
            cs.Close();
            ms.Close();
            return Convert.ToBase64String(cipherTextBytes);
        }

        /// <summary>
        /// Mirrors Encrypt but removes no padding. It strips trailing NUL characters instead, so a
        /// plaintext that itself ended in NULs loses them. The buffer is as long as the ciphertext,
        /// which the plaintext never exceeds.
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.None };

            var decryptor = symmetricKey.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
            var memoryStream = new MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            var plainTextBytes = new byte[cipherTextBytes.Length];
            var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }

        // The equipment id is this Mac's hardware address: that of the first network interface having one
        // (12 hex characters; DecryptFile salts with the first ten).
        public static string GetProcId()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                PhysicalAddress address = nic.GetPhysicalAddress();
                // Interfaces with an empty or all-zero address are skipped; the fallback is 12
                // characters, enough for GenerateSalt's ten.
                if (address.ToString().Length >= 10 && address.GetAddressBytes().Any(b => b != 0))
                {
                    return address.ToString();
                }
            }
            return "000000000000";
        }

        /// <summary>
        /// Writes six lines: the encrypted user key, name, password, UTC save time and username,
        /// then the saved flag in clear. GetUserLocal reads them back by position, so this order
        /// must match. FileMode.Create overwrites any previous login.
        /// </summary>
        public static void WriteUserLocal(string username, string userkey, string nombre, string pass, string saved)
        {
            DateTime now = DateTime.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(UserLocalFile));
            FileStream stream = new FileStream(UserLocalFile, FileMode.Create);
            StreamWriter sw = new StreamWriter(stream, Encoding.ASCII);
            sw.WriteLine(LocalData.Encrypt(userkey));
            sw.WriteLine(LocalData.Encrypt(nombre));
            sw.WriteLine(LocalData.Encrypt(pass));
            sw.WriteLine(LocalData.Encrypt(now.ToString()));
            sw.WriteLine(LocalData.Encrypt(username));
            sw.WriteLine(saved);
            sw.Close();
            sw.Dispose();
            stream.Close();
            stream.Dispose();
        }

        /// <summary>
        /// Fills userkey, nombre, pass and username from the file whatever its last line says. Only
        /// when that line is "1" does it also set a fresh equipment id, mark the user logged in and
        /// return true. Lines past the sixth are ignored, and a missing file returns false with
        /// nothing changed.
        /// </summary>
        public static bool GetUserLocal()
        {
            bool remembered = false;
            if (File.Exists(UserLocalFile))
            {
                using (FileStream stream = new FileStream(UserLocalFile, FileMode.Open))
                using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                {
                    string line = "";
                    int count = 0;
                    string saved = "0";
                    while ((line = sr.ReadLine()) != null)
                    {
                        switch (count)
                        {
                            case 0: userkey = LocalData.Decrypt(line);
                                break;
                            case 1: nombre = LocalData.Decrypt(line);
                                break;
                            case 2: pass = LocalData.Decrypt(line);
                                break;
                            case 3: Convert.ToDateTime(LocalData.Decrypt(line));
                                break;
                            case 4: username = LocalData.Decrypt(line);
                                break;
                            case 5: saved = line;
                                break;
                        }
                        count++;
                    }
                    if (saved == "1")
                    {
                        equipmentid = GetProcId();
                        logged = true;
                        remembered = true;
                    }
                    sr.Close();
                    sr.Dispose();
                    stream.Close();
                    stream.Dispose();
                }
            }
            return remembered;
        }

        public static void RemoveUserLocal()
        {
            File.Delete(UserLocalFile);
        }

        public static void CreateUserFolder()
        {
            if (!Directory.Exists(AppdirPath))
                Directory.CreateDirectory(AppdirPath);
            if (!Directory.Exists(AppdirPortadas))
                Directory.CreateDirectory(AppdirPortadas);
        }

        /// <summary>
        /// Inserts without looking for the same licence, so saving one book twice leaves two rows.
        /// </summary>
        public static void SaveLibroLocal(LibroLocal libro)
        {
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LibroLocal>("libros");
                c.Insert(libro);
            }
        }

        /// <summary>
        /// Returns every stored book as a JSON array; an empty collection serializes to "[]".
        /// </summary>
        public static string GetLocalBooks()
        {
            string qRS = "[{}]";
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LibroLocal>("libros");
                var rs = c.Find(Query.All(), 0, Int32.MaxValue).ToList();
                qRS = JsonConvert.SerializeObject(rs);
            }
            return qRS;
        }

        /// <summary>
        /// Takes the first ten UTF-8 bytes of the id and zero-fills up to 32. For "A1B2C3D4E5F6"
        /// the salt is the bytes of "A1B2C3D4E5" followed by 22 zeros. The id must have at least
        /// ten bytes, or the indexing throws.
        /// </summary>
        private static byte[] GenerateSalt(string textid)
        {
            byte[] salt = Encoding.UTF8.GetBytes(textid);

            byte[] aliasOrdered = new byte[32];

            for (int i = 0; i < 10; i++)
            {
                aliasOrdered[i] = salt[i];
            }

            return aliasOrdered;
        }

        // A book part is AES-256 in CFB mode with PKCS7 padding; key and IV come from the user's key, salted with
        // the equipment id (50000 rounds).
        private static MemoryStream DecryptFile(Stream stream)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(userkey);
            byte[] saltBytes = GenerateSalt(equipmentid);

            MemoryStream memoryStream = new MemoryStream();

            try
            {
                RijndaelManaged cripto = new RijndaelManaged();
                cripto.KeySize = 256;
                cripto.BlockSize = 128;
                // The key and IV come from one PBKDF2 stream, first 32 bytes and then the next 16,
                // so the encrypting side must draw them in the same order.
                Rfc2898DeriveBytes passwordDB = new Rfc2898DeriveBytes(keyBytes, saltBytes, 50000);
                cripto.Key = passwordDB.GetBytes(cripto.KeySize / 8);
                cripto.IV = passwordDB.GetBytes(cripto.BlockSize / 8);
                cripto.Padding = PaddingMode.PKCS7;
                cripto.Mode = CipherMode.CFB;
                CryptoStream cryptoStream = new CryptoStream(stream, cripto.CreateDecryptor(), CryptoStreamMode.Read);

                int dataBytes;
                byte[] data = new byte[1048576];
                // Reads in 1 MiB chunks until the stream ends, so the whole decrypted part ends up
                // in memory.
                while ((dataBytes = cryptoStream.Read(data, 0, data.Length)) > 0)
                {
                    memoryStream.Write(data, 0, dataBytes);
                }
                cryptoStream.Close();
                stream.Close();
                memoryStream.Position = 0;
            }
            catch (Exception)
            {
                // On any failure, such as a padding error after decrypting with the wrong key, the
                // result is null; the source stream is closed on both paths.
                memoryStream = null;
                stream.Close();
            }
            return memoryStream;
        }

        public static string RandomString(int size, bool lowerCase = false)
        {
            var builder = new StringBuilder(size);
            var random = new Random();
            char offset = lowerCase ? 'a' : 'A';

            for (var i = 0; i < size; i++)
            {
                // Random.Next excludes its upper bound, so offset + 26 gives exactly the 26
                // letters starting at offset.
                var @char = (char)random.Next(offset, offset + 26);
                builder.Append(@char);
            }

            return lowerCase ? builder.ToString().ToLower() : builder.ToString();
        }

        public static long GetCurrentTimeMillis()
        {
            // 621355968000000000 is the tick count at the Unix epoch, so the result is
            // milliseconds since that epoch.
            return (DateTime.UtcNow.Ticks - 621355968000000000L) / TimeSpan.TicksPerMillisecond;
        }

        // Decrypts the part {licencia}.{filetype} of the downloaded book, read from a temporary copy; null when the
        // book is missing or doesn't open.
        public static MemoryStream GetBookFile(string licencia, string filetype)
        {
            string pathfilebook = Path.Combine(AppdirPath, licencia + ".dcmf");

            MemoryStream data = null;

            if (File.Exists(pathfilebook))
            {
                // The temporary name is 32 random lowercase letters plus the current milliseconds,
                // so two opens of the same book work on separate copies, each deleted afterwards.
                string outFile = Path.Combine(AppdirPath, LocalData.RandomString(32, true) + LocalData.GetCurrentTimeMillis().ToString() + ".tmpf");
                File.Copy(pathfilebook, outFile, true);
                FileStream stream = null;
                try
                {
                    stream = new FileStream(outFile, FileMode.Open);
                    ZipArchive za = new ZipArchive(stream, ZipArchiveMode.Read);
                    // GetEntry gives null for a part missing from the zip; Open then throws, the
                    // exception is swallowed and the method returns null, as it does for a damaged
                    // zip.
                    ZipArchiveEntry entry = za.GetEntry(licencia + "." + filetype);
                    var entryStream = entry.Open();
                    data = LocalData.DecryptFile(entryStream);
                    za.Dispose();
                    entryStream.Close();
                    entryStream.Dispose();
                    if (data != null)
                    {
                        data.Position = 0;
                    }
                }
                catch (Exception)
                {
                }
                stream?.Close();
                // The temporary copy is deleted whether or not decryption succeeded.
                File.Delete(outFile);
            }
            return data;
        }

        /// <summary>
        /// Keeps one reading position per licence by deleting all earlier rows for it before
        /// inserting the new one.
        /// </summary>
        public static void SavePageLocal(LicenciaPage page)
        {
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaPage>("licenciapages");
                c.DeleteMany(x => x.licencia.Equals(page.licencia));
                c.Insert(page);
            }
        }

        public static void SaveMarcadorLocal(LicenciaMarcador marcador)
        {
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaMarcador>("licenciamarcadores");
                c.Insert(marcador);
            }
        }

        /// <summary>
        /// Returns the stored page, or page 1 when none is saved; if several rows exist, the last
        /// one found wins.
        /// </summary>
        public static string GetlastPage(string licencia)
        {
            string qRS = "{\"success\":true,\"page\":1}";
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaPage>("licenciapages");
                var rs = c.Find(x => x.licencia.Equals(licencia), 0, Int32.MaxValue);
                if (rs.Count() > 0)
                {
                    LicenciaPage mrs = rs.Last();
                    qRS = "{\"success\":true,\"page\":" + mrs.pageview.ToString() + "}";
                }
            }
            return qRS;
        }

        /// <summary>
        /// The query is lazy: string.Join in MarcadoresJson enumerates it while the database is
        /// still open inside the using. page is converted for each row, so a non-numeric value
        /// throws FormatException once any row is checked.
        /// </summary>
        public static string GetMarcadorPage(string licencia, string page)
        {
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaMarcador>("licenciamarcadores");
                var rs = c.Find(x => licencia.Equals(licencia), 0, Int32.MaxValue).Where(t => t.page == Convert.ToInt32(page) && t.licencia == licencia);
                return MarcadoresJson(rs.Select(t => "{\"id\":" + t.Id.ToString() + ",\"texto\":" + JsonConvert.ToString(t.texto) + ",\"etiqueta\":" + JsonConvert.ToString(t.etiqueta) + ", \"page\":" + t.page.ToString() + "}"));
            }
        }

        /// <summary>
        /// Same shape as GetMarcadorPage with the licence added, listing the book's bookmarks on
        /// every page; no bookmarks gives "rs":[].
        /// </summary>
        public static string GetAllBookmarcador(string licencia)
        {
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaMarcador>("licenciamarcadores");
                var rs = c.Find(x => licencia.Equals(licencia), 0, Int32.MaxValue).Where(t => t.licencia == licencia);
                return MarcadoresJson(rs.Select(t => "{\"id\":" + t.Id.ToString() + ",\"texto\":" + JsonConvert.ToString(t.texto) + ",\"licencia\":\"" + t.licencia + "\",\"etiqueta\":" + JsonConvert.ToString(t.etiqueta) + ", \"page\":" + t.page.ToString() + "}"));
            }
        }

        // {"success":true,"rs":[...]} around the bookmarks' JSON objects, as the Windows program writes it.
        private static string MarcadoresJson(System.Collections.Generic.IEnumerable<string> items)
        {
            return "{\"success\":true,\"rs\":[" + string.Join(",", items) + "]}";
        }

        // Deletes the bookmark here and sends the deletion on to the book service (uLMarc with d=1).
        public static string RemoveMarcador(int id)
        {
            string qRS = "{\"success\":true}";

            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaMarcador>("licenciamarcadores");
                var rs = c.FindById(id);
                // An unknown id returns success without calling the service.
                if (rs == null) return qRS;
                string page = rs.page.ToString();
                string licencia = rs.licencia;
                string txt = rs.texto;
                // The local row is deleted before the remote call and the call's reply is ignored,
                // so the deletion stands even when the service can't be reached. dt is local time
                // in DtToStringDb's format.
                c.Delete(id);
                Remote.GetRemoteUsrToken();
                Remote.DoRemoteCall("?a=uLMarc&l=" + licencia + "&p=" + page + "&dt=" + Remote.DtToStringDb(DateTime.Now) + "&txt=" + Remote.EncodeUrlValue(txt) + "&et=delete&d=1&u=" + userkey + "&t=" + token);
            }
            return qRS;
        }

        /// <summary>
        /// Deletes the first book row for the licence, then its cover and .dcmf files; its
        /// bookmarks and saved page stay in the database. An unknown licence returns success and
        /// touches no files.
        /// </summary>
        public static string RemoveItem(string licencia)
        {
            string qRS = "{\"success\":true}";
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LibroLocal>("libros");
                var book = c.FindOne(x => x.licencia.Equals(licencia));
                if (book == null) return qRS;
                int id = book.Id;
                c.Delete(id);
                string pfile = Path.Combine(AppdirPortadas, licencia + ".png");
                File.Delete(pfile);
                string bfile = Path.Combine(AppdirPath, licencia + ".dcmf");
                File.Delete(bfile);
            }
            return qRS;
        }

        public static string GetusrData()
        {
            return "{\"success\":true,\"username\":\"" + username + "\",\"nombre\":\"" + nombre + "\"}";
        }
    }
}

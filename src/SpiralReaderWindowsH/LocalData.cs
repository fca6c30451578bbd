/*
 * Keeps the reader's local state: the signed-in user, cached credentials, the book archive being
 * read, and reading progress saved in a LiteDB file under the Documents folder. GetUserLocal
 * restores userkey, equipmentid and the other user fields from an encrypted file, and DecryptFile
 * derives its book key from those two fields, so they must be set before any book content is read.
 * GetEpubContentFile opens and decrypts a book through GetBookFile, then keeps the opened archive
 * in workStream, workFile and workOps so later entry requests reuse it. Page, chapter, audio and
 * bookmark records are stored per licencia, and most read methods return hand-built JSON strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Web;
using HtmlAgilityPack;
using System.Text;
using System.Linq.Expressions;
using System.IO.Compression;
using System.Security.Cryptography;
using LiteDB;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Input;

namespace SpiralReaderWindowsH
{
    partial class LocalData
    {
        /// <summary>
        /// Token lifetime in minutes, exposed for other classes to read.
        /// </summary>
        public static readonly int tokenMinutes = 3;
        public static readonly string AppdirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SpiralDocs");
        /// <summary>
        /// Cover images folder; RemoveItem deletes "&lt;licencia&gt;.png" from here.
        /// </summary>
        public static readonly string AppdirPortadas = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SpiralDocs\\Portadas");
        /// <summary>
        /// LiteDB file opened and disposed separately by each Save and Get method below.
        /// </summary>
        public static readonly string LocalDb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SpiralDocs\\Db.db");
        public static readonly string baseLocalURL = "http://127.0.0.1:8823/";
        /// <summary>
        /// Password, salt and IV material shared by Encrypt and Decrypt; both derive the same key,
        /// so changing any of these makes existing ulocal.dcli files unreadable.
        /// </summary>
        private static readonly string PasswordHash = "PASSWORD_HASH_PLACEHOLDER";
        private static readonly string SaltKey = "SALT_KEY_PLACEHOLDER";
        /// <summary>
        /// Its ASCII bytes become the CBC IV, so it must stay exactly 16 characters to match the
        /// 128-bit block size.
        /// </summary>
        private static readonly string VIKey = "IV_PLACEHOLDER16";

        /// <summary>
        /// Backing fields for the static session state shared by every caller of this class.
        /// </summary>
        private static bool _bindApp;
        private static string _userkey;
        private static string _nombre;
        private static string _username;
        private static string _equipmentid;
        private static string _pass;

        private static bool _logged;
        private static DateTime _lastTokenDate;
        private static string _token;

        /// <summary>
        /// Cache of the book archive being read: GetEpubContentFile reuses _workStream while
        /// _workFile matches the requested "&lt;licencia&gt;dce" key, and _workOps holds the value
        /// EpubContent.GetOPS returned for it.
        /// </summary>
        private static ZipArchive _workStream;
        private static string _workFile;
        private static string _workOps;

        private static LibroLocal _localbook;
        private static string _longText;

        private static string _lang;


        public static bool bindApp { get { return _bindApp; } set { _bindApp = value; } }
        public static string userkey { get { return _userkey; } set { _userkey = value; } }
        public static string nombre { get { return _nombre; } set { _nombre = value; } }
        public static string username { get { return _username; } set { _username = value; } }
        public static string equipmentid { get { return _equipmentid; } set { _equipmentid = value; } }

        public static string pass { get { return _pass; } set { _pass = value; } }


        public static bool logged { get { return _logged; } set { _logged = value; } }
        public static DateTime lastTokenDate { get { return _lastTokenDate; } set { _lastTokenDate = value; } }
        public static string token { get { return _token; } set { _token = value; } }



        public static ZipArchive workStream { get { return _workStream; } set { _workStream = value; }}
        public static string workFile { get { return _workFile; } set { _workFile = value; } }
        public static string workOps { get { return _workOps; } set { _workOps = value; } }



        public static LibroLocal localbook { get { return _localbook; } set { _localbook = value; } }
        public static string longText { get { return _longText; } set { _longText = value; } }
        public static string lang { get { return _lang; } set { _lang = value; } }


        /// <summary>
        /// Derives a 32-byte key from PasswordHash and SaltKey, encrypts the UTF-8 bytes with
        /// AES-CBC and returns Base64. Zero padding fills the last block, so 3 input bytes become
        /// one 16-byte block and a 24-character Base64 string.
        /// </summary>
        public static string Encrypt(string plainText)
        {

            ICryptoTransform cTransform;
            MemoryStream ms;
            CryptoStream cs;
            byte[] keybytes;
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            keybytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
            cTransform = symmetricKey.CreateEncryptor(keybytes, Encoding.ASCII.GetBytes(VIKey));
            ms = new MemoryStream();

            cs = new CryptoStream(ms, cTransform, CryptoStreamMode.Write);
            cs.Write(plainTextBytes, 0, plainTextBytes.Length);
            // FlushFinalBlock must run before ms.ToArray(), or the padded last block is missing
            // from the output.
            cs.FlushFinalBlock();

            byte[] cipherTextBytes = ms.ToArray();
            cs.Close();
            ms.Close();
            return Convert.ToBase64String(cipherTextBytes);


        }
        /// <summary>
        /// Reverses Encrypt with the same derived key and IV. Padding is None here, so the zero
        /// bytes Encrypt added stay in the output and are removed by the TrimEnd below; any NUL
        /// characters the original text ended with are removed too.
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.None };

            var decryptor = symmetricKey.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
            var memoryStream = new MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // Ciphertext length is an upper bound for the plaintext, since padding only adds
            // bytes.
            var plainTextBytes = new byte[cipherTextBytes.Length];
            var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }
        /// <summary>
        /// Directory holding the running assembly; Path.Combine with one argument returns it
        /// unchanged.
        /// </summary>
        public static string GetLocalAssemblyPath()
        {
            string filePathE = Assembly.GetExecutingAssembly().Location;
            string localpath = Path.GetDirectoryName(filePathE);
            return Path.Combine(localpath);
        }
        /// <summary>
        /// Writes six lines: userkey, nombre, pass, the current UTC time and username, each
        /// encrypted, then saved in plain text. GetUserLocal reads them back by position, so this
        /// order must not change.
        /// </summary>
        public static void WriteUserLocal(string username,string userkey,string nombre,string pass,string saved)
        {
            DateTime now = DateTime.UtcNow;
            string path = AppdirPath + @"\local\";
            string pathUser = AppdirPath + @"\local";
            if (!Directory.Exists(pathUser))
            {
                Directory.CreateDirectory(pathUser);
            }
            // FileMode.Create overwrites any earlier file, so only one remembered user is kept.
            FileStream stream = new FileStream(path + "ulocal.dcli", FileMode.Create);
            // ASCII fits here because Base64 output is ASCII; GetUserLocal's UTF-8 reader decodes
            // it the same way.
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
        /// Restores the fields written by WriteUserLocal, picking each by its line index. It
        /// returns true only when the sixth line is "1", and only then sets equipmentid and logged;
        /// the other fields are still loaded when it is not.
        /// </summary>
        public static bool GetUserLocal()
        {
            bool remembered = false;
            string path = AppdirPath + @"\local\";
            if (File.Exists(path + "ulocal.dcli"))
            {
                using (FileStream stream = new FileStream(path + "ulocal.dcli", FileMode.Open))
                using (StreamReader sr = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    string line = "";
                    int count = 0;
                    string saved = "0";
                    while (((line = sr.ReadLine()) != null))
                    {
                    
                        switch (count)
                        {
                            case 0: userkey = LocalData.Decrypt(line);
                                break;
                            case 1: nombre = LocalData.Decrypt(line);
                                break;
                            case 2: pass = LocalData.Decrypt(line);
                                break;
                            // The timestamp is decrypted and parsed but not stored; a value that
                            // does not parse as a date throws here.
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

        /// <summary>
        /// File.Delete does nothing if the file is absent, so calling this with no saved user is
        /// harmless.
        /// </summary>
        public static void RemoveUserLocal()
        {
            string path = AppdirPath + @"\local\";
            File.Delete(path + "ulocal.dcli");
        }


        /// <summary>
        /// Prefixes "S2" to the trimmed input and reverses it: " ab " becomes "S2ab", then "ba2S".
        /// </summary>
        public static string  Reverse(string s)
        {
             s = "S2" + s.Trim();
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
        /// <summary>
        /// Creates the app folder and its Portadas subfolder if missing.
        /// </summary>
        public static void CreateUserFolder()
        {
            if (!Directory.Exists(AppdirPath))
                Directory.CreateDirectory(AppdirPath);
            if (!Directory.Exists(AppdirPortadas))
                Directory.CreateDirectory(AppdirPortadas);
        }


        /// <summary>
        /// Plain insert with no check for an existing licencia, so the same book can be stored more
        /// than once.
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
        /// Returns every stored book serialized as a JSON array.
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
        /// Builds a 32-byte salt from the first 10 UTF-8 bytes of textid and leaves the remaining
        /// 22 bytes zero. A textid shorter than 10 bytes throws IndexOutOfRangeException.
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

        /// <summary>
        /// Decrypts a book entry with AES-CFB and PKCS7 padding. PBKDF2 over userkey and the
        /// equipmentid salt, with 50000 iterations, gives 32 key bytes and then the next 16 bytes
        /// as the IV. It returns a rewound stream, or null on any exception, and closes the input
        /// stream in both cases.
        /// </summary>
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
                Rfc2898DeriveBytes passwordDB = new Rfc2898DeriveBytes(keyBytes, saltBytes, 50000);
                cripto.Key = passwordDB.GetBytes(cripto.KeySize / 8);
                // The IV must be read after the key: both come from one PBKDF2 output stream, so
                // swapping the calls changes both values.
                cripto.IV = passwordDB.GetBytes(cripto.BlockSize / 8);
                cripto.Padding = PaddingMode.PKCS7;
                cripto.Mode = CipherMode.CFB;
                CryptoStream cryptoStream = new CryptoStream(stream, cripto.CreateDecryptor(), CryptoStreamMode.Read);

                int dataBytes;
                // Reads in 1 MiB chunks until Read returns 0.
                byte[] data = new byte[1048576];
                while ((dataBytes = cryptoStream.Read(data, 0, data.Length)) > 0)
                {
                    memoryStream.Write(data, 0, dataBytes);
                }
                cryptoStream.Close();
                stream.Close();
                memoryStream.Position = 0;
            }
            catch (Exception e)
            {
                memoryStream = null;
                stream.Close();
            }
            return memoryStream;
        }



        /// <summary>
        /// Builds size random letters. Random.Next excludes its upper bound, so offset + 26 covers
        /// exactly 'A' to 'Z', or 'a' to 'z' when lowerCase is set.
        /// </summary>
        public static string RandomString(int size, bool lowerCase = false)
        {
            var builder = new StringBuilder(size);
            var random = new Random();
            char offset = lowerCase ? 'a' : 'A';

            for (var i = 0; i < size; i++)
            {
                var @char = (char)random.Next(offset, offset + 26);
                builder.Append(@char);
            }

            return lowerCase ? builder.ToString().ToLower() : builder.ToString();
        }



        /// <summary>
        /// Writes entry "&lt;licencia&gt;.&lt;filetype&gt;" from "&lt;licencia&gt;.dcmf" to a file
        /// named "&lt;licencia&gt;dce" in AppdirPath, replacing any earlier copy. For licencia "L1"
        /// and filetype "epub", it reads entry "L1.epub" and writes "L1dce". A missing entry makes
        /// entry null and throws.
        /// </summary>
        public static void ExtractEpub(string licencia,string filetype)
        {
            string filenamebook = licencia + ".dcmf";
            FileStream stream = new FileStream(Path.Combine(AppdirPath, filenamebook), FileMode.Open);
            ZipArchive za = new ZipArchive(stream, ZipArchiveMode.Read);
            ZipArchiveEntry entry = za.GetEntry(licencia + "." + filetype);
            string fileout = licencia + "dce";
            entry.ExtractToFile(Path.Combine(AppdirPath, fileout), true);
            za.Dispose();
            stream.Close();
            stream.Dispose();
        }


        /// <summary>
        /// Milliseconds since the Unix epoch: the constant is that epoch in DateTime ticks, and
        /// dividing by TicksPerMillisecond turns the remaining ticks into milliseconds.
        /// </summary>
        public static long GetCurrentTimeMillis()
        {
            return (DateTime.UtcNow.Ticks - 621355968000000000L) / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Decrypts entry "&lt;licencia&gt;.&lt;filetype&gt;" from a temporary copy of the book
        /// archive and returns it as a rewound MemoryStream. It returns null if the archive is
        /// missing, if the entry is missing or if decryption fails, because every exception in the
        /// try block is swallowed.
        /// </summary>
        public static MemoryStream GetBookFile(string licencia,string filetype)
        {
            string filenamebook = licencia + ".dcmf";
            string pathfilebook = Path.Combine(AppdirPath, filenamebook);

            MemoryStream data = null;

            if (File.Exists(pathfilebook))
            {
                // A random 32-letter name plus the current milliseconds keeps each temporary copy
                // apart from others in the same folder.
                string outFile = Path.Combine(AppdirPath, LocalData.RandomString(32,true) + LocalData.GetCurrentTimeMillis().ToString() + ".tmpf");
                File.Copy(pathfilebook, outFile,true);
                FileStream stream = null;
                try
                {
                    stream = new FileStream(outFile, FileMode.Open);
                    ZipArchive za = new ZipArchive(stream, ZipArchiveMode.Read);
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
                // Runs after both success and failure, so the temporary copy is always released
                // and then deleted.
                stream?.Close();
                File.Delete(outFile);
            }
            return data;

        }
        /// <summary>
        /// Returns one inner file of a book, taken from the cached archive when workFile already
        /// equals "&lt;licencia&gt;dce". Otherwise it decrypts the "dcf" entry, reads its OPS value
        /// and replaces the cache. CSS and HTML entries are rewritten by EpubContent with the
        /// licencia, OPS and the entry's folder. An unknown innerFile yields an empty stream.
        /// </summary>
        public static MemoryStream GetEpubContentFile(string licencia,string filetype, string innerFile)
        {
            string outfilername = licencia + "dce";
            ZipArchive zrs = null;
            string ops = workOps;
            if (workFile != outfilername)
            {
                MemoryStream data = GetBookFile(licencia, "dcf");
                // On failure, it returns an empty stream and leaves the previous cache untouched.
                if (data == null) return new MemoryStream();
                // GetOPS reads the same stream the ZipArchive is built on next; that archive
                // becomes the cached workStream.
                workOps = EpubContent.GetOPS(data);
                ops = workOps;
                zrs = new ZipArchive(data, ZipArchiveMode.Read);
                workFile = outfilername;
                workStream = zrs;
            } else
            {
                zrs = workStream;
            }
            
            MemoryStream rs = new MemoryStream();
            ZipArchiveEntry entry = zrs.GetEntry(innerFile);
            if (entry != null)
            {
                // The entry's folder with forward slashes: for "OEBPS/Text/ch1.html" it is
                // "OEBPS/Text".
                string path = Path.GetDirectoryName(entry.FullName).Replace("\\","/");
                var entryStream = entry.Open();
                entryStream.CopyTo(rs);
                rs.Position = 0;
                if (EpubContent.IsCss(innerFile))
                {
                    rs = EpubContent.ProcessCss(rs,licencia,ops,path);
                }                
                if (EpubContent.IsHtml(innerFile))
                {
                    rs = EpubContent.ProcessHTML(rs,licencia,ops,path);
                }
                entryStream.Close();
                entryStream.Dispose();
            }          
           
            return rs;

        }





        /// <summary>
        /// Deletes every earlier record for this licencia before inserting, so each licencia keeps
        /// at most one last-viewed chapter. SavePageLocal and SaveAudioAvance below follow the same
        /// pattern.
        /// </summary>
        public static void SaveEpubViewLocal(LicenciaChapterView lastview)
        {
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaChapterView>("licencialviews");
                c.DeleteMany(x => x.licencia.Equals(lastview.licencia));
                c.Insert(lastview);
            }
            
        }

        public static void SavePageLocal(LicenciaPage page)
        {
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaPage>("licenciapages");
                c.DeleteMany(x => x.licencia.Equals(page.licencia));
                c.Insert(page);
            }

        }

        public static void SaveAudioAvance(AudioAvance lastavance)
        {
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<AudioAvance>("licenciaaudio");
                c.DeleteMany(x => x.licencia.Equals(lastavance.licencia));
                c.Insert(lastavance);
            }
        }

        /// <summary>
        /// Bookmarks are appended, unlike progress records, so a licencia can hold many of them.
        /// </summary>
        public static void SaveMarcadorLocal(LicenciaMarcador marcador)
        {
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaMarcador>("licenciamarcadores");
                c.Insert(marcador);
            }
        }

        public static void SaveMarcadorEpubLocal(LicenciaEpubMarcador marcador)
        {
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaEpubMarcador>("licenciaepubmarcadores");
                c.Insert(marcador);
            }
        }

        /// <summary>
        /// Returns the saved page as JSON; with no record, it returns page 1 with success true.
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
                    LicenciaPage mrs= rs.Last();
                    qRS = "{\"success\":true,\"page\":" + mrs.pageview.ToString() + "}";
                }
            }
            return qRS;
        }
        /// <summary>
        /// Returns the saved chapter filename as xref; with no record, it returns success false and
        /// an empty xref.
        /// </summary>
        public static string GetLastView(string licencia)
        {
            string qRS = "{\"success\":false,\"xref\":\"\"}";
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaChapterView>("licencialviews");
                var rs = c.Find(x => x.licencia.Equals(licencia), 0, Int32.MaxValue);
                if (rs.Count() > 0)
                {
                    string getXref = rs.Last().filename;
                    qRS = "{\"success\":true,\"xref\":\"" + getXref + "\"}";
                }
            }
            return qRS;
        }

        /// <summary>
        /// Returns the saved track number and seconds; with no record, it returns track 1 at 0
        /// seconds with success false.
        /// </summary>
        public static string GetLastAudioAvance(string licencia)
        {
            string qRS = "{\"success\":false,\"numero\":1, \"seconds\":0}";
            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<AudioAvance>("licenciaaudio");
                var rs = c.Find(x => x.licencia.Equals(licencia), 0, Int32.MaxValue);
                if (rs.Count() > 0)
                {
                    AudioAvance ll = rs.Last();
                    string getNumber = ll.numero.ToString();
                    string getSeconds = ll.seconds.ToString();
                    qRS = "{\"success\":true,\"numero\":" + getNumber + ", \"seconds\":" + getSeconds + "}";
                }
            }
            return qRS;
        }

        /// <summary>
        /// Lists this licencia's bookmarks on one page as {"success":true,"rs":[...]}. texto and
        /// etiqueta go through JsonConvert.ToString, which quotes and escapes them.
        /// Convert.ToInt32(page) runs once per stored row, so a non-numeric page throws only when
        /// rows exist.
        /// </summary>
        public static string GetMarcadorPage(string licencia, string page)
        {
            String xstr = "";
     
                using (var db = new LiteDatabase(LocalDb))
                {
                    var c = db.GetCollection<LicenciaMarcador>("licenciamarcadores");
                    var rs = c.Find(x => licencia.Equals(licencia), 0, Int32.MaxValue).Where(t=> t.page == Convert.ToInt32(page) && t.licencia == licencia);

                    if (rs.Count() > 0)
                    {
                       foreach (var t in rs)
                        {
                            string itemxref = "{\"id\":" + t.Id.ToString() + ",\"texto\":" + JsonConvert.ToString(t.texto) + ",\"etiqueta\":" + JsonConvert.ToString(t.etiqueta) + ", \"page\":" + t.page.ToString() + "}";
                            if (xstr == "")
                            {
                                xstr = itemxref;
                            }
                            else
                            {
                                xstr += "," + itemxref;
                            }
                        }
                        xstr = "{\"success\":true,\"rs\":[" + xstr + "]}";
                    }
                    else
                    {
                        xstr = "{\"success\":true,\"rs\":[]}";
                    }
                }
            
            return xstr;
        }


        /// <summary>
        /// Same as GetMarcadorPage for EPUB bookmarks, but matches by chapter filename instead of
        /// page.
        /// </summary>
        public static string GetEpubMarcador(string licencia, string filename)
        {
            String xstr = "";

            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaEpubMarcador>("licenciaepubmarcadores");
                var rs = c.Find(x => licencia.Equals(licencia), 0, Int32.MaxValue).Where(t => t.filename == filename && t.licencia == licencia);

                if (rs.Count() > 0)
                {
                    foreach (var t in rs)
                    {
                        string itemxref = "{\"id\":" + t.Id.ToString() + ",\"texto\":" + JsonConvert.ToString(t.texto) + ",\"etiqueta\":" + JsonConvert.ToString(t.etiqueta) + ", \"filename\":\"" + t.filename + "\"}";
                        if (xstr == "")
                        {
                            xstr = itemxref;
                        }
                        else
                        {
                            xstr += "," + itemxref;
                        }
                    }
                    xstr = "{\"success\":true,\"rs\":[" + xstr + "]}";
                }
                else
                {
                    xstr = "{\"success\":true,\"rs\":[]}";
                }
            }

            return xstr;
        }





        /// <summary>
        /// Lists every page bookmark of a licencia, adding the licencia to each item; with no
        /// bookmarks, it returns an empty rs array.
        /// </summary>
        public static string GetAllBookmarcador(string licencia)
        {
            String xstr = "";

            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaMarcador>("licenciamarcadores");
                var rs = c.Find(x => licencia.Equals(licencia), 0, Int32.MaxValue).Where(t => t.licencia == licencia);

                if (rs.Count() > 0)
                {
                    foreach (var t in rs)
                    {
                        string itemxref = "{\"id\":" + t.Id.ToString() + ",\"texto\":" + JsonConvert.ToString(t.texto) + ",\"licencia\":\"" + t.licencia + "\",\"etiqueta\":" + JsonConvert.ToString(t.etiqueta) + ", \"page\":" + t.page.ToString() + "}";
                        if (xstr == "")
                        {
                            xstr = itemxref;
                        }
                        else
                        {
                            xstr += "," + itemxref;
                        }
                    }
                    xstr = "{\"success\":true,\"rs\":[" + xstr + "]}";
                }
                else
                {
                    xstr = "{\"success\":true,\"rs\":[]}";
                }
            }

            return xstr;
        }

        /// <summary>
        /// The EPUB version of GetAllBookmarcador, giving filename instead of page.
        /// </summary>
        public static string GetAllEpubmarcador(string licencia)
        {
            String xstr = "";

            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaEpubMarcador>("licenciaepubmarcadores");
                var rs = c.Find(x => licencia.Equals(licencia), 0, Int32.MaxValue).Where(t => t.licencia == licencia);

                if (rs.Count() > 0)
                {
                    foreach (var t in rs)
                    {
                        string itemxref = "{\"id\":" + t.Id.ToString() + ",\"texto\":" + JsonConvert.ToString(t.texto) + ",\"licencia\":\"" + t.licencia + "\",\"etiqueta\":" + JsonConvert.ToString(t.etiqueta) + ", \"filename\":\"" + t.filename + "\"}";
                        if (xstr == "")
                        {
                            xstr = itemxref;
                        }
                        else
                        {
                            xstr += "," + itemxref;
                        }
                    }
                    xstr = "{\"success\":true,\"rs\":[" + xstr + "]}";
                }
                else
                {
                    xstr = "{\"success\":true,\"rs\":[]}";
                }
            }

            return xstr;
        }

        /// <summary>
        /// Reads the bookmark before deleting it, so its page, licencia and text can still be sent
        /// to the remote delete call afterwards. An unknown id returns success with no remote call.
        /// </summary>
        public static string RemoveMarcador(int id)
        {
            string qRS = "{\"success\":true}";

            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaMarcador>("licenciamarcadores");
                var rs = c.FindById(id);
                if (rs == null) return qRS;
                string page = rs.page.ToString();
                string licencia = rs.licencia;
                string txt = rs.texto;
                c.Delete(id);
                // Called before the query is built, which then uses the current userkey and token.
                Remote.GetRemoteUsrToken();
                Remote.DoRemoteCall("?a=uLMarc&l=" + licencia + "&p=" + page + "&dt=" + Remote.DtToStringDb(DateTime.Now) + "&txt=" + Remote.EncodeUrlValue(txt) + "&et=delete&d=1&u=" + userkey + "&t=" + token);

            }
            return qRS;
        }

        public static string RemoveEpubMarcador(int id)
        {
            string qRS = "{\"success\":true}";

            using (var db = new LiteDatabase(LocalDb))
            {
                var c = db.GetCollection<LicenciaEpubMarcador>("licenciaepubmarcadores");
                var rs = c.FindById(id);
                c.Delete(id);
            }
            return qRS;
        }

        /// <summary>
        /// Deletes the first book row matching the licencia, then its cover and its archive file.
        /// It returns success even when no row matches.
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

        /// <summary>
        /// Builds the JSON for the signed-in user's username and nombre.
        /// </summary>
        public static string GetusrData()
        {
            return "{\"success\":true,\"username\":\"" + username + "\",\"nombre\":\"" + nombre + "\"}";
        }

         /// <summary>
         /// Keeps ASCII letters, digits, a fixed set of punctuation, the code ranges 193 to 218 and
         /// 225 to 250, and codes 252, 220 and 191. Because '&amp;' is dropped, "a&amp;nbsp;b"
         /// becomes "anbsp;b", and the final Replace turns it into "a b".
         /// </summary>
         public static string RemoveSpecialCharacters(string str)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in str)
            {
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= 225 && c <= 250) || (c >= 193 && c <= 218) || c == '.' || c == '_' || c == ' ' || c == '-' || c == '/' || c == ':' || c == ',' || c == ';' || c == '@' || c == '>' || c == '<' || c==252 || c==220 || c== '[' || c==']' || c=='(' || c==')' || c=='{' || c=='}' || c == '?' || c==191 || c=='!' || c=='¡')
                {
                    sb.Append(c);
                }
            }

            return sb.ToString().Replace("nbsp;"," ");
        }


        /// <summary>
        /// True only for the exact string "EQ_" plus equipmentid: for equipmentid "X1", the agent
        /// must be "EQ_X1".
        /// </summary>
        public static bool ValidateNav(string agent)
        {
            bool rs = false;
            if (agent == "EQ_"+ equipmentid)
            {
                rs = true;
            }
            return rs;
        }


        /// <summary>
        /// BitConverter gives "AB-CD-..."; removing the dashes leaves 32 uppercase hex characters
        /// per file.
        /// </summary>
        public static string GetMD5HashFromFile(string fileName)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(fileName))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
        }

        /// <summary>
        /// Walks four folders up from the executable's folder and writes MD.txt there. The file
        /// holds the MD5 hashes of every js, html, css, svg and png file under that folder's "wsv"
        /// directory, joined in that type order.
        /// </summary>
        public static void CreateMDSign()
        {
            string actualPath = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            // GetParent plus three .Parent steps climbs four levels in total; each step throws if
            // the tree is not that deep.
            actualPath = System.IO.Directory.GetParent(actualPath).Parent.Parent.Parent.FullName;
            using (StreamWriter outputFile = new StreamWriter(System.IO.Path.Combine(actualPath, "MD.txt"), false))
            {
                string sourcepath = System.IO.Path.Combine(actualPath, "wsv");
                var Rjs = Directory.GetFileSystemEntries(sourcepath, "*.js", SearchOption.AllDirectories);
                foreach (var file in Rjs)
                {
                    outputFile.Write(GetMD5HashFromFile(file));
                }
                var Rhtml = Directory.GetFileSystemEntries(sourcepath, "*.html", SearchOption.AllDirectories);
                foreach (var file in Rhtml)
                {
                    outputFile.Write(GetMD5HashFromFile(file));
                }


                var Rcss = Directory.GetFileSystemEntries(sourcepath, "*.css", SearchOption.AllDirectories);
                foreach (var file in Rcss)
                {
                    outputFile.Write(GetMD5HashFromFile(file));
                }
                var Rsvg = Directory.GetFileSystemEntries(sourcepath, "*.svg", SearchOption.AllDirectories);
                foreach (var file in Rsvg)
                {
                    outputFile.Write(GetMD5HashFromFile(file));
                }
                var Rpng = Directory.GetFileSystemEntries(sourcepath, "*.png", SearchOption.AllDirectories);
                foreach (var file in Rpng)
                {
                    outputFile.Write(GetMD5HashFromFile(file));
                }
            }

        }


        /// <summary>
        /// Builds the same hash string for the "wsv" folder next to the executable. It matches
        /// CreateMDSign's MD.txt only when both folders hold the same files listed in the same
        /// order: three files give 96 hex characters.
        /// </summary>
        public static string GetMDSign()
        {
            string actualPath = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            string rs = "";
            string sourcepath = System.IO.Path.Combine(actualPath, "wsv");
            var Rjs = Directory.GetFileSystemEntries(sourcepath, "*.js", SearchOption.AllDirectories);
            foreach (var file in Rjs)
            {
                rs += GetMD5HashFromFile(file);
            }
            var Rhtml = Directory.GetFileSystemEntries(sourcepath, "*.html", SearchOption.AllDirectories);
            foreach (var file in Rhtml)
            {
                rs += GetMD5HashFromFile(file);
            }


            var Rcss = Directory.GetFileSystemEntries(sourcepath, "*.css", SearchOption.AllDirectories);
            foreach (var file in Rcss)
            {
                rs += GetMD5HashFromFile(file);
            }
            var Rsvg = Directory.GetFileSystemEntries(sourcepath, "*.svg", SearchOption.AllDirectories);
            foreach (var file in Rsvg)
            {
                rs += GetMD5HashFromFile(file);
            }
            var Rpng = Directory.GetFileSystemEntries(sourcepath, "*.png", SearchOption.AllDirectories);
            foreach (var file in Rpng)
            {
                rs += GetMD5HashFromFile(file);
            }
            return rs;

        }



    }

}

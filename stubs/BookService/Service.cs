// Stands in for the remote book service, the cloud translator and the dictionary that Spiral Reader calls; it is not the real service.
// Routes: /ws/?a=ACTION (book service), POST /translator/translate?to=LANG (apertium), GET /dictionary/es/{word} (data/words.txt).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BookService
{
    public class Reply
    {
        public int Status = 200;
        public string Type;
        public byte[] Body;

        public static Reply Json(JToken j, int status = 200)
        {
            return new Reply { Status = status, Type = "application/json; charset=utf-8", Body = Files.Utf(j.ToString(Formatting.None)) };
        }

        public static Reply Bin(byte[] body, string type)
        {
            return new Reply { Type = type, Body = body };
        }

        public static Reply Fail(string reason, int status = 200)
        {
            return Json(new JObject { ["success"] = false, ["reason"] = reason }, status);
        }
    }

    public class Service : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public Store Store { get; }
        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port + "/";

        public static void Main(string[] args)
        {
            using (var s = Start(args.Length > 0 ? int.Parse(args[0]) : 8900))
            {
                Console.WriteLine("BookService stand-in listening on " + s.Url + " (ws/, translator/, dictionary/es/)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        // Starts the stand-in on http://127.0.0.1:port/; Dispose stops it.
        public static Service Start(int port)
        {
            return new Service(port);
        }

        Service(int port)
        {
            Port = port;
            Store = new Store(JObject.Parse(Resource("seed.json")));
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public static string Resource(string name)
        {
            using (var r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(name), Encoding.UTF8))
            {
                return r.ReadToEnd();
            }
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath;
            Reply r;
            try
            {
                if (path == "/ws/" || path == "/ws")
                {
                    r = Store.Call(req.QueryString);
                }
                else if (path == "/translator/translate" && req.HttpMethod == "POST")
                {
                    var items = JArray.Parse(new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd());
                    r = Translator.Answer(req.QueryString["to"], items.Select(i => (string)i["Text"] ?? "").ToArray(), true);
                }
                else if (path.StartsWith("/dictionary/es/"))
                {
                    r = Dictionary(Uri.UnescapeDataString(path.Substring(15)));
                }
                else
                {
                    r = Reply.Fail("not found", 404);
                }
            }
            catch (Exception e)
            {
                r = Reply.Fail(e.Message, 500);
            }
            try
            {
                ctx.Response.StatusCode = r.Status;
                ctx.Response.ContentType = r.Type;
                ctx.Response.ContentLength64 = r.Body.Length;
                ctx.Response.OutputStream.Write(r.Body, 0, r.Body.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        // Dictionary stand-in: word|definition|definition lines of data/words.txt, in the entries API's shape.
        static Reply Dictionary(string word)
        {
            word = word.Trim().ToLowerInvariant();
            var line = Resource("words.txt").Split('\n').Select(l => l.Trim().Split('|')).FirstOrDefault(p => p[0] == word);
            if (line == null || word == "")
            {
                return Reply.Json(new JObject { ["error"] = "No entry found matching supplied source_lang, word and provided filters" }, 404);
            }
            var senses = new JArray(line.Skip(1).Select(d => new JObject { ["definitions"] = new JArray(d) }));
            var entry = new JObject { ["entries"] = new JArray(new JObject { ["senses"] = senses }), ["language"] = "es", ["text"] = word };
            var result = new JObject { ["id"] = word, ["language"] = "es", ["lexicalEntries"] = new JArray(entry), ["type"] = "headword", ["word"] = word };
            return Reply.Json(new JObject { ["id"] = word, ["metadata"] = new JObject { ["provider"] = "BookService stand-in" }, ["results"] = new JArray(result), ["word"] = word });
        }

        public void Dispose()
        {
            try
            {
                listener.Stop();
                listener.Close();
            }
            catch (Exception)
            {
            }
        }
    }

    // Translator stand-in: Debian's apertium, spa-eng for to=en and eng-spa for to=es.
    public static class Translator
    {
        public static Reply Answer(string to, string[] texts, bool http)
        {
            string mode = to == "en" ? "spa-eng" : to == "es" ? "eng-spa" : null;
            if (mode == null)
            {
                return http ? Reply.Json(new JObject { ["error"] = new JObject { ["code"] = 400036, ["message"] = "The target language is not valid." } }, 400) : Reply.Fail("unsupported language");
            }
            var detected = new JObject { ["language"] = to == "en" ? "es" : "en", ["score"] = 1.0 };
            return Reply.Json(new JArray(texts.Select(t => new JObject
            {
                ["detectedLanguage"] = detected,
                ["translations"] = new JArray(new JObject { ["text"] = Apertium(mode, t), ["to"] = to })
            })));
        }

        public static string Apertium(string mode, string text)
        {
            var psi = new ProcessStartInfo("apertium", "-u " + mode) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var p = Process.Start(psi))
            {
                var bytes = Files.Utf(text);
                p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return Regex.Replace(output, @"(?<!\w)[*#@](?=\w)", "").Trim();
            }
        }
    }
}

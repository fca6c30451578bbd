// Stands in for the remote book service, translator and dictionary (/ws/, /translator/, /dictionary/es/); not the real service.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static BookService.Reply;

namespace BookService;

public class Reply
{
    public int Status = 200;
    public string Type = "application/json; charset=utf-8";
    public byte[] Body;

    public static Reply Json(JToken j, int status = 200)
    {
        return new Reply { Status = status, Body = Files.Utf(j.ToString(Formatting.None)) };
    }

    public static Reply Fail(string reason, int status = 200)
    {
        return Json(new JObject { ["success"] = false, ["reason"] = reason }, status);
    }
}

public class Service : IDisposable
{
    readonly HttpListener listener = new();
    readonly Store store = new(JObject.Parse(Resource("seed.json")));
    public string Url { get; }

    public static void Main(string[] args)
    {
        using var s = Start(args.Length > 0 ? int.Parse(args[0]) : 8900);
        Console.WriteLine("BookService stand-in listening on " + s.Url);
        Thread.Sleep(Timeout.Infinite);
    }

    public static Service Start(int port)
    {
        return new Service(port);
    }

    Service(int port)
    {
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Loop) { IsBackground = true }.Start();
    }

    static string Resource(string name)
    {
        using var r = new StreamReader(typeof(Service).Assembly.GetManifestResourceStream(name));
        return r.ReadToEnd();
    }

    // Serves until Dispose closes the listener.
    void Loop()
    {
        try
        {
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }
        catch (Exception)
        {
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
                r = store.Call(req.QueryString);
            }
            else if (path == "/translator/translate" && req.HttpMethod == "POST")
            {
                var items = JArray.Parse(new StreamReader(req.InputStream).ReadToEnd());
                r = Translate(req.QueryString["to"], items.Select(i => (string)i["Text"] ?? "").ToArray(), true);
            }
            else if (path.StartsWith("/dictionary/es/"))
            {
                r = Dictionary(Uri.UnescapeDataString(path.Substring(15)).Trim().ToLowerInvariant());
            }
            else
            {
                r = Fail("not found", 404);
            }
        }
        catch (Exception e)
        {
            r = Fail(e.Message, 500);
        }
        try
        {
            ctx.Response.StatusCode = r.Status;
            ctx.Response.ContentType = r.Type;
            ctx.Response.Close(r.Body, false);
        }
        catch (Exception)
        {
        }
    }

    // Dictionary: word|definition|... lines of data/words.txt, as results/lexicalEntries/entries/senses/definitions.
    static Reply Dictionary(string word)
    {
        var line = Resource("words.txt").Trim().Split('\n').Select(l => l.Trim().Split('|')).FirstOrDefault(p => p[0] == word);
        if (line == null)
        {
            return Fail("no such word", 404);
        }
        var senses = new JArray(line.Skip(1).Select(d => new JObject { ["definitions"] = new JArray(d) }));
        var entry = new JObject { ["entries"] = new JArray(new JObject { ["senses"] = senses }) };
        return Json(new JObject { ["results"] = new JArray(new JObject { ["lexicalEntries"] = new JArray(entry) }) });
    }

    // Translator: apertium spa-eng for to=en, eng-spa for to=es; http answers another language with 400.
    public static Reply Translate(string to, string[] texts, bool http)
    {
        string mode = to == "en" ? "spa-eng" : to == "es" ? "eng-spa" : null;
        if (mode == null)
        {
            return Fail("unsupported language", http ? 400 : 200);
        }
        return Json(new JArray(texts.Select(t => new JObject
        {
            ["translations"] = new JArray(new JObject { ["text"] = Apertium(mode, t), ["to"] = to })
        })));
    }

    static string Apertium(string mode, string text)
    {
        using var p = Process.Start(new ProcessStartInfo("apertium", "-u " + mode) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 });
        var input = new StreamWriter(p.StandardInput.BaseStream);
        input.Write(text);
        input.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return Regex.Replace(output, @"(?<!\w)[*#@](?=\w)", "").Trim();
    }

    public void Dispose()
    {
        listener.Close();
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using AppKit;
using Newtonsoft.Json.Linq;
using spiralreadermac;
using WebKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpiralReaderMac.Tests
{
    // The macOS program as the stand-in host starts it (AppDelegate, then ViewController.ViewDidLoad with its web
    // view), on an empty SpiralDocs folder of the tests' own, and the book service stand-in that test.runsettings names.
    public class MacProgram : IDisposable
    {
        public const string Local = "http://127.0.0.1:8820/";
        public readonly HttpClient Client = new HttpClient();
        public readonly BookService.Service Service = BookService.Service.Start(8832);
        public readonly string FirstView;

        public MacProgram()
        {
            if (Directory.Exists(LocalData.AppdirPath))
                Directory.Delete(LocalData.AppdirPath, true);
            LocalData.CreateUserFolder();
            FirstView = Launch();
            SignIn();
        }

        // Starts the program again and answers the address its web view opened.
        public string Launch()
        {
            NSApplication.Launch(typeof(ViewController).Assembly);
            return WKWebView.LastUrl;
        }

        public string Get(string path)
        {
            return Client.GetStringAsync(Local + path).Result;
        }

        public string Api(string query)
        {
            return Get("api/data?a=" + query);
        }

        public JObject ApiJson(string query)
        {
            return JObject.Parse(Api(query));
        }

        public string SignIn()
        {
            return Api("login&u=lector&p=lector123&s=1");
        }

        // Asks the book service itself, as the signed-in user with a fresh token.
        public JObject Remote(string query)
        {
            var t = ApiJson("getToken");
            return JObject.Parse(new WebClient().DownloadString(Service.Url + "ws/?a=" + query + "&i=" + t["u"] + "&u=" + t["u"] + "&t=" + t["t"]));
        }

        // Downloads a licence of the shelf through getLicencia with the fields of its row, as the shelf page does.
        public string Download(string licencia)
        {
            var row = (JObject)ApiJson("getremoteitems&shelf=1&prestamo=&perpetuidad=&vigente=1&descargada=")["rs"].First(r => (string)r["licencia"] == licencia);
            return Api("getLicencia&" + string.Join("&", row.Properties().Select(p => p.Name + "=" + Uri.EscapeDataString((string)p.Value))));
        }

        public void Dispose()
        {
            NSApplication.Terminate();
            Service.Dispose();
        }
    }

    [CollectionDefinition("mac")]
    public class MacCollection : ICollectionFixture<MacProgram>
    {
    }
}

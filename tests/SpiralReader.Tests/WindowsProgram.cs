using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using EmbedIO;
using Newtonsoft.Json.Linq;
using SpiralReaderWindowsH;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpiralReader.Tests
{
    // The Windows program's server as Program.Main starts it, on an empty SpiralDocs folder of the tests' own
    // (test.runsettings points HOME elsewhere), called with the equipment user agent that Form1 sets, and the
    // book service stand-in on the address that test.runsettings gives the program.
    public class WindowsProgram : IDisposable
    {
        public const int ServicePort = 8830;
        public readonly HttpClient Client = new HttpClient();
        public BookService.Service Service = BookService.Service.Start(ServicePort);
        readonly WebServer server;

        public WindowsProgram()
        {
            if (Directory.Exists(LocalData.AppdirPath))
                Directory.Delete(LocalData.AppdirPath, true);
            LocalData.equipmentid = LocalData.GetProcId();
            LocalData.CreateUserFolder();
            server = Program.CreateWebServer(LocalData.baseLocalURL);
            server.RunAsync();
            Client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EQ_" + LocalData.equipmentid);
            SignIn();
        }

        public HttpResponseMessage Get(string path)
        {
            return Client.GetAsync(LocalData.baseLocalURL + path).Result;
        }

        public string Api(string query)
        {
            return Get("api/?a=" + query).Content.ReadAsStringAsync().Result;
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
            var row = (JObject)ApiJson("getremoteitems&prestamo=&perpetuidad=&descargada=")["rs"].First(r => (string)r["licencia"] == licencia);
            return Api("getLicencia&" + string.Join("&", row.Properties().Select(p => p.Name + "=" + Uri.EscapeDataString((string)p.Value))));
        }

        public void Dispose()
        {
            server.Dispose();
            Service.Dispose();
        }
    }

    [CollectionDefinition("windows")]
    public class WindowsCollection : ICollectionFixture<WindowsProgram>
    {
    }
}

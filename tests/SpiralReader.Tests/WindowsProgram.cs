using System;
using System.IO;
using System.Net.Http;
using EmbedIO;
using SpiralReaderWindowsH;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpiralReader.Tests
{
    // The Windows program's server as Program.Main starts it, on an empty SpiralDocs folder of the tests' own
    // (test.runsettings points HOME elsewhere), called with the equipment user agent that Form1 sets, and the
    // book service stand-in on the address that test.runsettings gives the program.
    public class WindowsProgram : ProgramCalls, IDisposable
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

        public override string Api(string query)
        {
            return Get("api/?a=" + query).Content.ReadAsStringAsync().Result;
        }

        protected override string ServiceUrl => Service.Url;

        protected override string ShelfQuery => "getremoteitems&prestamo=&perpetuidad=&descargada=";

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

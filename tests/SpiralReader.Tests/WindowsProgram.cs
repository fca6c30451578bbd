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
    // (test.runsettings points HOME elsewhere), called with the equipment user agent that Form1 sets.
    public class WindowsProgram : IDisposable
    {
        public readonly HttpClient Client = new HttpClient();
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
        }

        public HttpResponseMessage Get(string path)
        {
            return Client.GetAsync(LocalData.baseLocalURL + path).Result;
        }

        public string Api(string query)
        {
            return Get("api/?a=" + query).Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    [CollectionDefinition("windows")]
    public class WindowsCollection : ICollectionFixture<WindowsProgram>
    {
    }
}

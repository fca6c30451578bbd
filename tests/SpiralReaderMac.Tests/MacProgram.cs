using System;
using System.IO;
using System.Net.Http;
using AppKit;
using spiralreadermac;
using SpiralReader.Tests;
using WebKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpiralReaderMac.Tests
{
    // The macOS program as the stand-in host starts it (AppDelegate, then ViewController.ViewDidLoad with its web
    // view), on an empty SpiralDocs folder of the tests' own, and the book service stand-in that test.runsettings names.
    public class MacProgram : ProgramCalls, IDisposable
    {
        public const string Local = "http://localhost:8820/";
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

        public override string Api(string query)
        {
            return Get("api/data?a=" + query);
        }

        protected override string ServiceUrl => Service.Url;

        protected override string ShelfQuery => "getremoteitems&shelf=1&prestamo=&perpetuidad=&vigente=1&descargada=";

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

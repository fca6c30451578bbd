/*
 * Starts the Windows reader. Main sets the equipment id and creates the user folder. It then
 * starts an EmbedIO server on LocalData.baseLocalURL and, without waiting on it, runs Form1 on
 * this STA thread. The server maps /api, /speech and /epubview to their Web API controllers and
 * serves any other path from the wsv folder beside the assembly.
 */
using System;
using System.Windows.Forms;
using EmbedIO;
using EmbedIO.WebApi;
using EmbedIO.Files;
using Swan.Logging;

namespace SpiralReaderWindowsH
{
    static class Program
    {
        public static string HtmlRootPath => System.IO.Path.Combine(LocalData.GetLocalAssemblyPath(), "wsv");

        [STAThread]
        static void Main()
        {
            LocalData.equipmentid = LocalData.GetProcId();
            LocalData.CreateUserFolder();
            var server = CreateWebServer(LocalData.baseLocalURL);
            // The returned task is left running, so Application.Run can take this thread until the
            // form closes.
            server.RunAsync();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }

        internal static WebServer CreateWebServer(string url)
        {
            // The false argument marks the folder's files as not immutable, and content caching is
            // switched on.
            var server = new WebServer(o => o
                    .WithUrlPrefix(url)
                    .WithMode(HttpListenerMode.EmbedIO))
                .WithWebApi("/api", m => m
                    .WithController<ApiController>())
                .WithWebApi("/speech", m => m
                    .WithController<SpeechController>())
                .WithWebApi("/epubview", m => m
                    .WithController<EpubController>())
                .WithStaticFolder("/", HtmlRootPath, false, m => m
                    .WithContentCaching(true));

            server.StateChanged += (s, e) => $"WebServer New State - {e.NewState}".Info();

            return server;
        }
    }
}

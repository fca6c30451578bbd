/*
 * On load, the controller stores an equipment id, starts an embedded EmbedIO server on
 * localhost:8820 and points the WKWebView at it. The server routes /api to Data, routes /view to
 * WebController, which builds pages from bundled HTML, and serves everything else from the
 * bundle's wsv folder. The start page is the welcome view unless a stored user logs in or the
 * login reports no connection.
 */
using System;
using Foundation;
using WebKit;
using AppKit;
using System.IO;

using EmbedIO;
using EmbedIO.WebApi;
using EmbedIO.Files;
using Swan.Logging;
using Newtonsoft.Json;

using EmbedIO.Routing;

namespace spiralreadermac
{
    [Register("ViewController")]
    public partial class ViewController : NSViewController
    {
        public ViewController(IntPtr handle) : base(handle)
        {
        }

        /// <summary>
        /// This is an expression-bodied property, so the path is recomputed from the bundle's
        /// resource folder on every read.
        /// </summary>
        public static string HtmlRootPath => Path.Combine(NSBundle.MainBundle.ResourcePath, "wsv");

        public override void ViewDidLoad()
        {
            
            base.ViewDidLoad();
            LocalData.equipmentid= LocalData.GetProcId();
            var server = CreateWebServer("http://localhost:8820");
            // The returned task is not awaited, so the server keeps listening in the background
            // while loading continues.
            server.RunAsync();

            // The query names the view HTML (v) and the scripts (s) that WebController stitches
            // into one page.
            string furl = "http://localhost:8820/view/?v=welcome.html&s=welcome.js";
            if (LocalData.GetUserLocal())
            {
                dynamic usr = JsonConvert.DeserializeObject(Remote.DoLogin(LocalData.username, LocalData.pass, "1"));

                // This is the offline fallback: the main page is still shown when reason equals
                // "no conection", matched exactly as written.
                if (usr.success == "true" || usr.reason == "no conection")
                {
                    furl = "http://localhost:8820/view/?v=main.html&s=main.js";    
                }
            }

            var myUrl = new NSUrl(furl);
            var myUrlRequest = new NSUrlRequest(myUrl);
            MainWebView.LoadRequest(myUrlRequest);
        }

        private static WebServer CreateWebServer(string url)
        {
            // Modules are checked in registration order, so /api and /view reach their controllers
            // before the static folder mounted at / can claim them.
            var server = new WebServer(o => o
                    .WithUrlPrefix(url)
                    .WithMode(HttpListenerMode.EmbedIO))
                 .WithWebApi("/api", m => m
                        .WithController<Data>())
                .WithWebApi("/view", n => n
                 .WithController<WebController>())
            .WithStaticFolder("/", HtmlRootPath, false, m => m
                    .WithContentCaching(true));

            server.StateChanged += (s, e) => $"WebServer New State - {e.NewState}".Info();

            return server;
        }

        public override NSObject RepresentedObject
        {
            get
            {
                return base.RepresentedObject;
            }
            set
            {
                base.RepresentedObject = value;
            }
        }
    }
}

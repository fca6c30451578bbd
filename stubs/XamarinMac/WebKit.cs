// Stand-in for Xamarin.Mac's WebKit (the macOS host can't be had here): a web view that opens the address in the
// browser named by SPIRAL_BROWSER (its first word the program, the rest its arguments), or prints it when that is unset.
using System;
using System.Diagnostics;
using System.IO;
using Foundation;

namespace WebKit
{
    public class WKWebView : NSObject
    {
        private Process browser;

        // The address of the last LoadRequest of any web view.
        public static string LastUrl { get; private set; }

        public void LoadRequest(NSUrlRequest request)
        {
            string url = LastUrl = request.Url.AbsoluteString;
            string command = Environment.GetEnvironmentVariable("SPIRAL_BROWSER");
            if (string.IsNullOrWhiteSpace(command))
            {
                Console.WriteLine("WKWebView stand-in: open " + url);
                return;
            }
            Dispose(true);
            string[] words = command.Trim().Split(new[] { ' ' }, 2);
            string profileDir = Path.Combine(Path.GetTempPath(), "spiral-browser-" + Guid.NewGuid().ToString("N"));
            browser = Process.Start(words[0], (words.Length > 1 ? words[1] : "") + " \"--app=" + url + "\" \"--user-data-dir=" + profileDir
                + "\" --no-first-run --disable-background-networking --disable-component-update --disable-sync");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && browser != null && !browser.HasExited)
            {
                browser.Kill();
            }
            base.Dispose(disposing);
        }
    }
}

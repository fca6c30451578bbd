// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms; the WebView2 runtime doesn't run here): a plain control that opens Source in the browser named by SPIRAL_BROWSER, and prints the address with its user agent.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
    }

    public class WebView2 : Control, ISupportInitialize
    {
        private bool initializing;
        private Uri source;
        private Process browser;

        public bool AllowExternalDrop { get; set; }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public double ZoomFactor { get; set; } = 1.0;

        // Null until the handle exists; then CoreWebView2InitializationCompleted is raised.
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Uri Source
        {
            get
            {
                return source;
            }
            set
            {
                source = value;
                if (CoreWebView2 != null && source != null)
                {
                    Open();
                }
            }
        }

        public void BeginInit()
        {
            initializing = true;
        }

        public void EndInit()
        {
            initializing = false;
            if (IsHandleCreated)
            {
                Initialize();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!initializing)
            {
                Initialize();
            }
        }

        private void Initialize()
        {
            if (CoreWebView2 != null)
            {
                return;
            }
            CoreWebView2 = new CoreWebView2();
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            if (source != null)
            {
                Open();
            }
        }

        // Starts the program of SPIRAL_BROWSER (its first word; the rest are its arguments) on Source with the user
        // agent and a fresh profile folder, closing the browser opened before; it prints the address and the user agent either way.
        private void Open()
        {
            string userAgent = CoreWebView2.Settings.UserAgent;
            string command = Environment.GetEnvironmentVariable("SPIRAL_BROWSER");
            Console.WriteLine("WebView2 stand-in: open " + source.AbsoluteUri + " (user agent: " + userAgent + ")");
            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }
            CloseBrowser();
            string[] words = command.Trim().Split(new[] { ' ' }, 2);
            string profileDir = Path.Combine(Path.GetTempPath(), "spiral-browser-" + Guid.NewGuid().ToString("N"));
            browser = Process.Start(words[0], (words.Length > 1 ? words[1] : "") + " \"--app=" + source.AbsoluteUri + "\" \"--user-agent=" + userAgent
                + "\" \"--user-data-dir=" + profileDir + "\" --no-first-run --disable-background-networking --disable-component-update --disable-sync");
        }

        private void CloseBrowser()
        {
            if (browser != null && !browser.HasExited)
            {
                browser.Kill();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CloseBrowser();
            }
            base.Dispose(disposing);
        }
    }
}

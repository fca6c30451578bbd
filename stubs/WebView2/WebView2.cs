// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms; the WebView2 runtime doesn't run here): a plain control that opens Source in the browser named by SPIRAL_BROWSER, or prints the address when it is unset.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
    }

    public class WebView2 : Control, ISupportInitialize
    {
        private readonly List<string> profileDirs = new List<string>();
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

        // Starts "PROGRAM EXTRA --app=URL --user-agent=UA ..." from SPIRAL_BROWSER with a fresh
        // profile folder, closing the browser opened before; without SPIRAL_BROWSER it prints the address.
        private void Open()
        {
            string userAgent = CoreWebView2.Settings.UserAgent;
            string command = Environment.GetEnvironmentVariable("SPIRAL_BROWSER");
            if (string.IsNullOrWhiteSpace(command))
            {
                Console.WriteLine("WebView2 stand-in: open " + source.AbsoluteUri + " (user agent: " + (userAgent ?? "default") + ")");
                return;
            }

            CloseBrowser();
            string[] words = command.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string profileDir = Path.Combine(Path.GetTempPath(), "spiral-browser-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profileDir);
            profileDirs.Add(profileDir);

            var arguments = new List<string>(words.Skip(1));
            arguments.Add("--app=" + source.AbsoluteUri);
            if (!string.IsNullOrEmpty(userAgent))
            {
                arguments.Add("--user-agent=" + userAgent);
            }
            arguments.Add("--user-data-dir=" + profileDir);
            arguments.Add("--no-first-run");
            arguments.Add("--disable-background-networking");
            arguments.Add("--disable-component-update");
            arguments.Add("--disable-sync");

            var startInfo = new ProcessStartInfo
            {
                FileName = words[0],
                Arguments = string.Join(" ", arguments.Select(Quote)),
                UseShellExecute = false,
            };
            browser = Process.Start(startInfo);
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private void CloseBrowser()
        {
            if (browser == null)
            {
                return;
            }
            try
            {
                if (!browser.HasExited)
                {
                    browser.Kill();
                    browser.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
                // It had already gone.
            }
            browser.Dispose();
            browser = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CloseBrowser();
                foreach (string dir in profileDirs)
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch (IOException)
                    {
                        // Left behind in the temp folder if the browser still holds it.
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                profileDirs.Clear();
            }
            base.Dispose(disposing);
        }
    }
}

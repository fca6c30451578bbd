// Stand-in for the WebView2 SDK's core types (Microsoft.Web.WebView2.Core; the WebView2 runtime doesn't run here): just the settings and event arguments that Form1 uses.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        internal CoreWebView2()
        {
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    }

    public class CoreWebView2Settings
    {
        // Handed to the browser as --user-agent when it is started.
        public string UserAgent { get; set; }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        // The stand-in's initialization has nothing that can fail.
        public bool IsSuccess => true;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
    }
}

using Foundation;

namespace spiralreadermac
{
    partial class ViewController
    {
        [Outlet]
        WebKit.WKWebView MainWebView { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (MainWebView != null)
            {
                MainWebView.Dispose();
                MainWebView = null;
            }
        }
    }
}

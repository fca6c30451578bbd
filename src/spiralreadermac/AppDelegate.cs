/*
 * Application delegate registered with the Objective-C runtime as "AppDelegate"; its launch and
 * terminate hooks are empty, so startup work happens in the view controller.
 */
using Foundation;
using AppKit;

namespace spiralreadermac
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        public AppDelegate()
        {
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
            
        }

        public override void WillTerminate(NSNotification notification)
        {
        }
    }
}

/*
 * Entry point that initializes Cocoa with NSApplication.Init, then hands control to the AppKit run
 * loop.
 */
using AppKit;
using Foundation;

namespace spiralreadermac
{
    static class MainClass
    {
        static void Main(string[] args)
        {
            NSApplication.Init();
            NSApplication.Main(args);
        }
    }
}

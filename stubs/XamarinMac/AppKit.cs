// Stand-in for Xamarin.Mac's AppKit (the macOS host can't be had here): NSApplication.Main plays the storyboard's part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Foundation;

namespace AppKit
{
    public class NSApplication : NSObject
    {
        private static readonly List<NSObject> outlets = new List<NSObject>();
        private static int terminated;

        public static NSApplicationDelegate Delegate { get; private set; }

        public static NSViewController ViewController { get; private set; }

        public static void Init()
        {
        }

        // Launches the entry assembly's app, then runs until standard input ends (keep it open) or Ctrl+C, and
        // then calls WillTerminate.
        public static void Main(string[] args)
        {
            Launch(Assembly.GetEntryAssembly());
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Terminate();
            new Thread(() =>
            {
                // Read raw: Mono's Console.In would set up the terminal.
                Stream input = Console.OpenStandardInput();
                var buffer = new byte[256];
                while (input.Read(buffer, 0, buffer.Length) > 0)
                {
                }
                stop.Set();
            }) { IsBackground = true }.Start();
            stop.WaitOne();
            Terminate();
        }

        // The storyboard's part, without blocking: makes the [Register]ed NSApplicationDelegate and calls
        // DidFinishLaunching, then makes the NSViewController, fills its [Outlet] properties and calls ViewDidLoad.
        public static NSViewController Launch(Assembly assembly)
        {
            terminated = 0;
            Type[] registered = assembly.GetTypes().Where(t => t.IsDefined(typeof(RegisterAttribute), false)).ToArray();
            Delegate = (NSApplicationDelegate)Activator.CreateInstance(registered.First(t => t.IsSubclassOf(typeof(NSApplicationDelegate))));
            Delegate.DidFinishLaunching(new NSNotification());

            Type controllerType = registered.First(t => t.IsSubclassOf(typeof(NSViewController)));
            ViewController = (NSViewController)Activator.CreateInstance(controllerType, IntPtr.Zero);
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (PropertyInfo property in controllerType.GetProperties(flags).Where(p => p.IsDefined(typeof(OutletAttribute), false)))
            {
                var outlet = (NSObject)Activator.CreateInstance(property.PropertyType);
                outlets.Add(outlet);
                property.SetValue(ViewController, outlet);
            }
            ViewController.ViewDidLoad();
            return ViewController;
        }

        // Calls WillTerminate once and disposes the outlets (closing the browser of the web view).
        public static void Terminate()
        {
            if (Interlocked.Exchange(ref terminated, 1) == 1)
            {
                return;
            }
            Delegate?.WillTerminate(new NSNotification());
            foreach (NSObject outlet in outlets)
            {
                outlet.Dispose();
            }
            outlets.Clear();
        }
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification)
        {
        }

        public virtual void WillTerminate(NSNotification notification)
        {
        }
    }

    public class NSViewController : NSObject
    {
        protected NSViewController(IntPtr handle)
        {
        }

        public virtual NSObject RepresentedObject { get; set; }

        public virtual void ViewDidLoad()
        {
        }
    }
}

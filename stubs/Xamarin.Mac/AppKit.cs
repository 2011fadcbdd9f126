// Stand-in for Xamarin.Mac's AppKit: a console host. NSApplication.Main loads the storyboard that
// Info.plist names, creates its application delegate and runs a main loop; lines on standard input
// are the user's hands, and what a person would see is printed.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    public enum NSWindowTitleVisibility : long { Visible = 0, Hidden = 1 }

    [Flags]
    public enum NSWindowStyle : ulong { Titled = 1, FullSizeContentView = 1 << 15 }

    public class NSApplication : NSObject
    {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private static PosixSignalRegistration sigterm;

        public static NSApplication SharedApplication { get; } = new NSApplication();

        public NSApplicationDelegate Delegate { get; private set; }

        /// <summary>
        /// Here Init only installs a synchronization context whose posts go to this stub's main
        /// loop queue, unlike Xamarin.Mac, which initializes the native runtime.
        /// </summary>
        public static void Init()
        {
            SynchronizationContext.SetSynchronizationContext(new MainLoopContext());
        }

        private static Thread mainThread;
        private static string pidFile;

        internal static void Post(Action action) => queue.Add(action);

        /// <summary>
        /// Runs the action on the main loop and waits for it, as performSelectorOnMainThread does.
        /// </summary>
        internal static void Invoke(Action action)
        {
            if (mainThread == null || Thread.CurrentThread == mainThread)
            {
                action();
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        public static void Main(string[] args)
        {
            var plist = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Info.plist"));
            string Value(string key) => plist.Descendants("key").First(k => k.Value == key).ElementsAfterSelf().First().Value;
            var storyboard = Value("NSMainStoryboardFile");
            var app = SharedApplication;
            mainThread = Thread.CurrentThread;
            app.Delegate = (NSApplicationDelegate)NSStoryboard.FromName(storyboard, null).InstantiateApplicationDelegate();
            sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                Post(() => app.Terminate(app));
            });
            new Thread(ReadInput) { IsBackground = true }.Start();
            app.Delegate.AwakeFromNib();
            pidFile = Path.Combine(Path.GetTempPath(), Value("CFBundleName") + ".pid");
            File.WriteAllText(pidFile, Environment.ProcessId.ToString());
            app.Delegate.DidBecomeActive(new NSNotification());
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"unhandled: {e}");
                }
            }
        }

        /// <summary>
        /// The delegate is never asked first, unlike AppKit, which calls applicationShouldTerminate
        /// and can be refused; this stub also deletes its pid file before exiting with code 0.
        /// </summary>
        public void Terminate(NSObject sender)
        {
            Delegate?.WillTerminate(new NSNotification());
            if (pidFile != null)
                File.Delete(pidFile);
            Console.WriteLine("terminated");
            Environment.Exit(0);
        }

        /// <summary>
        /// Does nothing in this stub, unlike AppKit, which brings the app to the front.
        /// </summary>
        public void ActivateIgnoringOtherApps(bool flag)
        {
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var command = line.Trim();
                Post(() =>
                {
                    var app = SharedApplication;
                    switch (command)
                    {
                        case "click": NSStatusBar.SystemStatusBar.Item?.Button.Click(); break;
                        case "activate": app.Delegate.DidBecomeActive(new NSNotification()); break;
                        case "resign": app.Delegate.DidResignActive(new NSNotification()); break;
                        case "quit": app.Terminate(app); break;
                        default: WebKit.WebScriptObject.Call(command); break;
                    }
                });
            }
        }

        private class MainLoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));
        }
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void AwakeFromNib()
        {
        }

        public virtual void DidBecomeActive(NSNotification notification)
        {
        }

        public virtual void DidResignActive(NSNotification notification)
        {
        }

        public virtual void WillTerminate(NSNotification notification)
        {
        }
    }

    /// <summary>
    /// Reads a storyboard's XML: controllers by storyboardIdentifier, custom classes by their
    /// [Register] name, the views it declares and the outlets it connects.
    /// </summary>
    public class NSStoryboard : NSObject
    {
        private readonly XDocument document;

        private NSStoryboard(XDocument document)
        {
            this.document = document;
        }

        public static NSStoryboard FromName(string name, NSBundle bundle)
        {
            return new NSStoryboard(XDocument.Load(Path.Combine(AppContext.BaseDirectory, name + ".storyboard")));
        }

        internal NSObject InstantiateApplicationDelegate()
        {
            return (NSObject)Activator.CreateInstance(CustomClass(document.Descendants("customObject").First(o => o.Attribute("customClass") != null)));
        }

        public NSObject InstantiateControllerWithIdentifier(string identifier)
        {
            var element = document.Descendants().First(e => (string)e.Attribute("storyboardIdentifier") == identifier);
            var rect = element.Descendants("rect").First();
            var window = new NSWindow { Frame = new CGRect((double)rect.Attribute("x"), (double)rect.Attribute("y"), (double)rect.Attribute("width"), (double)rect.Attribute("height")) };
            var content = ById((string)element.Descendants("segue").First().Attribute("destination"));
            var viewController = (NSViewController)Activator.CreateInstance(CustomClass(content), IntPtr.Zero);
            viewController.View = new NSView { Window = window };
            var views = content.Descendants("webView").ToDictionary(v => (string)v.Attribute("id"), v => (NSObject)new WebKit.WebView());
            foreach (var outlet in content.Descendants("outlet"))
            {
                viewController.GetType().GetProperty((string)outlet.Attribute("property"), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase)
                    .SetValue(viewController, views[(string)outlet.Attribute("destination")]);
            }
            viewController.ViewDidLoad();
            return new NSWindowController { Window = window };
        }

        private XElement ById(string id) => document.Descendants().First(e => (string)e.Attribute("id") == id);

        private static Type CustomClass(XElement element)
        {
            var name = (string)element.Attribute("customClass");
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == name);
        }
    }

    public class NSWindowController : NSObject
    {
        public NSWindow Window { get; set; }

        public void ShowWindow(NSObject sender) => Window.MakeKeyAndOrderFront(sender);

        public void Close() => Window.Close();
    }

    public class NSWindow : NSObject
    {
        public CGRect Frame { get; set; }

        public bool IsVisible { get; private set; }

        public NSWindowTitleVisibility TitleVisibility { get; set; }

        public bool TitlebarAppearsTransparent { get; set; }

        public NSWindowStyle StyleMask { get; set; }

        public void SetFrame(CGRect frame, bool display) => Frame = frame;

        public void MakeKeyAndOrderFront(NSObject sender)
        {
            if (!IsVisible)
                Console.WriteLine($"window shown {Frame}");
            IsVisible = true;
        }

        public void Close()
        {
            if (IsVisible)
                Console.WriteLine("window closed");
            IsVisible = false;
        }
    }

    public class NSViewController : NSObject
    {
        public NSViewController(IntPtr handle) : base(handle)
        {
        }

        public NSView View { get; set; }

        public virtual NSObject RepresentedObject { get; set; }

        public virtual void ViewDidLoad()
        {
        }
    }

    public class NSView : NSObject
    {
        public NSWindow Window { get; set; }

        /// <summary>
        /// Only sets the subview's window; unlike AppKit, the view is not kept in any subview list.
        /// </summary>
        public void AddSubview(NSView view) => view.Window = Window;
    }

    public class NSStatusBarButton : NSView
    {
        private NSImage image;

        public bool Enabled { get; set; }

        public event EventHandler Activated;

        public NSImage Image
        {
            get => image;
            set
            {
                image = value;
                Console.WriteLine($"status item image {value?.Name ?? "none"}");
            }
        }

        internal void Click() => Activated?.Invoke(this, EventArgs.Empty);
    }

    public class NSStatusItem : NSObject
    {
        public NSStatusBarButton Button { get; } = new NSStatusBarButton();
    }

    public class NSStatusBar : NSObject
    {
        public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

        internal NSStatusItem Item { get; private set; }

        /// <summary>
        /// The item sits at the top right of the screen, left of the clock.
        /// </summary>
        public NSStatusItem CreateStatusItem(double length)
        {
            var screen = NSScreen.Screens[0].Frame;
            Item = new NSStatusItem();
            Item.Button.Window = new NSWindow { Frame = new CGRect(screen.Right - 200, screen.Height - 22, length, 22) };
            return Item;
        }
    }

    public class NSImage : NSObject
    {
        public string Name { get; private set; }

        public static NSImage ImageNamed(string name)
        {
            // Only a .png file of that name in the app folder is found, unlike AppKit, which also
            // searches asset catalogs and other image types; both give null when nothing matches.
            return File.Exists(Path.Combine(AppContext.BaseDirectory, name + ".png")) ? new NSImage { Name = name } : null;
        }
    }

    public class NSScreen : NSObject
    {
        /// <summary>
        /// One screen with a fixed 1440×900 frame, unlike AppKit, which reports the real displays.
        /// </summary>
        public static NSScreen[] Screens { get; } = { new NSScreen() };

        public CGRect Frame { get; } = new CGRect(0, 0, 1440, 900);
    }
}

// Stand-in for Xamarin.Mac's WebKit: a web view that loads a local page and runs the app's
// scripts by printing them; the page's script calls reach the objects set on its script object.
using System;
using System.Collections.Concurrent;
using System.IO;
using Foundation;
using ObjCRuntime;

namespace WebKit
{
    public class WebScriptObject : NSObject
    {
        private static readonly ConcurrentDictionary<string, NSObject> values = new ConcurrentDictionary<string, NSObject>();

        public void SetValueForKey(NSObject value, NSString key) => values[key.ToString()] = value;

        /// <summary>
        /// A page script "key.selector text" sends the selector to the object set for key.
        /// </summary>
        internal static void Call(string line)
        {
            var space = line.IndexOf(' ');
            var target = space < 0 ? line : line.Substring(0, space);
            var dot = target.IndexOf('.');
            if (dot < 0 || !values.TryGetValue(target.Substring(0, dot), out var value))
            {
                Console.WriteLine($"unknown command {line}");
                return;
            }
            var selector = target.Substring(dot + 1) + (space < 0 || target.EndsWith(":") ? "" : ":");
            Runtime.Send(value.Handle, Selector.GetHandle(selector), NSString.CreateNative(space < 0 ? "" : line.Substring(space + 1)));
        }
    }

    public class WebFrame : NSObject
    {
        public void LoadRequest(NSUrlRequest request)
        {
            var url = request.Url.AbsoluteString;
            var path = url.StartsWith("file://") ? new Uri(url).LocalPath : null;
            Console.WriteLine(File.Exists(path) ? $"page loaded {path}" : $"page not loaded: no file at {url}");
        }
    }

    public class WebView : NSObject
    {
        public WebScriptObject WindowScriptObject { get; } = new WebScriptObject();

        public WebFrame MainFrame { get; } = new WebFrame();

        public bool DrawsBackground { get; set; }

        public Func<WebView, NSDictionary, NSObject[], NSObject[]> UIGetContextMenuItems { get; set; }

        public string StringByEvaluatingJavaScriptFromString(string script)
        {
            Console.WriteLine($"script {script}");
            return string.Empty;
        }
    }
}

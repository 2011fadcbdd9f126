// Stand-in for Xamarin.Mac's Foundation: objects, strings, data, collections and user defaults,
// with only the members the project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ObjCRuntime;

namespace Foundation
{
    public class NSObjectFlag
    {
        public static readonly NSObjectFlag Empty = null;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        /// <summary>
        /// The isWrapper argument is dropped in this stub, unlike Xamarin.Mac, whose attribute
        /// keeps it as IsWrapper.
        /// </summary>
        public RegisterAttribute(string name, bool isWrapper = false)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
    public class ExportAttribute : Attribute
    {
        /// <summary>
        /// The argument semantic is dropped in this stub, unlike Xamarin.Mac, whose attribute keeps
        /// it in ArgumentSemantic.
        /// </summary>
        public ExportAttribute(string selector, ArgumentSemantic semantic = ArgumentSemantic.None)
        {
            Selector = selector;
        }

        public string Selector { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute
    {
    }

    public class NSObject : IDisposable
    {
        public NSObject()
        {
            Handle = Runtime.Register(this);
        }

        protected NSObject(NSObjectFlag flag)
        {
            Handle = Runtime.Alloc(ClassHandle, this);
        }

        public NSObject(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; protected set; }

        /// <summary>
        /// Gives the object's own handle in this stub, unlike Xamarin.Mac, where it points to an
        /// objc_super structure used to message the superclass.
        /// </summary>
        public IntPtr SuperHandle => Handle;

        public virtual IntPtr ClassHandle => IntPtr.Zero;

        protected bool IsDirectBinding { get; set; }

        protected void InitializeHandle(IntPtr handle, string initSelector)
        {
            Handle = handle;
        }

        public void InvokeOnMainThread(Action action)
        {
            AppKit.NSApplication.Invoke(action);
        }

        public void BeginInvokeOnMainThread(Action action)
        {
            AppKit.NSApplication.Post(action);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Empty in this stub, so disposing releases nothing, unlike Xamarin.Mac, which releases
        /// the native object here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public enum NSStringEncoding : ulong { UTF8 = 4 }

    public class NSString : NSObject
    {
        private readonly string value;

        public NSString(string value)
        {
            this.value = value;
        }

        public static IntPtr CreateNative(string value) => new NSString(value).Handle;

        /// <summary>
        /// Does nothing in this stub, unlike Xamarin.Mac, which releases the native string the
        /// handle refers to.
        /// </summary>
        public static void ReleaseNative(IntPtr handle)
        {
        }

        public static string FromHandle(IntPtr handle) => Runtime.Get(handle)?.ToString();

        /// <summary>
        /// The encoding argument is ignored in this stub and the bytes are always read as UTF-8,
        /// unlike Xamarin.Mac, which decodes them with the given encoding.
        /// </summary>
        public static NSString FromData(NSData data, NSStringEncoding encoding) => new NSString(data.ToString());

        public override string ToString() => value;
    }

    public class NSData : NSObject
    {
        private readonly byte[] bytes;

        public NSData(IntPtr handle) : base(handle)
        {
            bytes = ((NSData)Runtime.Get(handle))?.bytes;
        }

        private NSData(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static NSData FromString(string text) => new NSData(Encoding.UTF8.GetBytes(text));

        public override string ToString() => bytes == null ? null : Encoding.UTF8.GetString(bytes);
    }

    public class NSUrl : NSObject
    {
        public NSUrl(string url)
        {
            AbsoluteString = url;
        }

        public string AbsoluteString { get; }
    }

    public class NSUrlRequest : NSObject
    {
        public NSUrlRequest(NSUrl url)
        {
            Url = url;
        }

        public NSUrl Url { get; }
    }

    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        /// <summary>
        /// Gives the application's base directory in this stub, unlike Xamarin.Mac, which gives the
        /// bundle's Resources folder.
        /// </summary>
        public string ResourcePath => AppContext.BaseDirectory;
    }

    public class NSNotification : NSObject
    {
    }

    public class NSNotificationEventArgs : EventArgs
    {
    }

    public class NSError : NSObject
    {
        public NSError(int code)
        {
            Code = code;
        }

        public int Code { get; }
    }

    public class NSErrorException : Exception
    {
        public NSErrorException(NSError error) : base($"NSError {error.Code}")
        {
        }
    }

    public class NSDictionary : NSObject
    {
        protected readonly Dictionary<IntPtr, IntPtr> Entries = new Dictionary<IntPtr, IntPtr>();

        public IntPtr LowlevelObjectForKey(IntPtr key) => Entries.TryGetValue(key, out var value) ? value : IntPtr.Zero;
    }

    public class NSMutableDictionary : NSDictionary
    {
        public void LowlevelSetObject(IntPtr obj, IntPtr key)
        {
            Entries[key] = obj;
        }

        public NSMutableDictionary Copy()
        {
            var copy = new NSMutableDictionary();
            foreach (var entry in Entries)
                copy.Entries[entry.Key] = entry.Value;
            return copy;
        }
    }

    public class NSArray : NSObject
    {
        protected readonly List<IntPtr> Items = new List<IntPtr>();

        public static T[] ArrayFromHandle<T>(IntPtr handle) where T : NSObject
        {
            return ((NSArray)Runtime.Get(handle)).Items.Select(item => (T)Activator.CreateInstance(typeof(T), item)).ToArray();
        }
    }

    public class NSMutableArray : NSArray
    {
        public void Add(NSObject item)
        {
            Items.Add(item.Handle);
        }
    }

    [Flags]
    public enum NSKeyValueObservingOptions : ulong { New = 1, Old = 2 }

    public class NSObservedChange
    {
    }

    /// <summary>
    /// The user's defaults: strings in one JSON file under the home folder, re-read when another
    /// process writes it; observers of a key are called when its value changes.
    /// </summary>
    public class NSUserDefaults : NSObject
    {
        private static readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "Dalrotia", "defaults.json");
        private readonly object sync = new object();
        private readonly List<(string Key, Action<NSObservedChange> Callback)> observers = new List<(string, Action<NSObservedChange>)>();
        private Dictionary<string, string> values = new Dictionary<string, string>();
        private FileSystemWatcher watcher;
        private DateTime readTime;

        public static NSUserDefaults StandardUserDefaults { get; } = new NSUserDefaults();

        private NSUserDefaults()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Reload();
        }

        public string StringForKey(string key)
        {
            lock (sync)
            {
                if (File.GetLastWriteTimeUtc(path) != readTime)
                    Reload();
                return values.TryGetValue(key, out var value) ? value : null;
            }
        }

        public void SetString(string value, string key)
        {
            lock (sync)
            {
                Reload();
                values[key] = value;
                File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(values));
            }
        }

        public void SetBool(bool value, string key) => SetString(value ? "1" : "0", key);

        public bool Synchronize() => true;

        public IDisposable AddObserver(string key, NSKeyValueObservingOptions options, Action<NSObservedChange> observer)
        {
            lock (sync)
            {
                observers.Add((key, observer));
                if (watcher == null)
                {
                    watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                    watcher.Changed += (s, e) => Reload();
                    watcher.EnableRaisingEvents = true;
                }
            }
            return new Observer(() => { lock (sync) observers.RemoveAll(o => o.Callback == observer); });
        }

        private void Reload()
        {
            List<string> changed;
            lock (sync)
            {
                Dictionary<string, string> read;
                try
                {
                    readTime = File.GetLastWriteTimeUtc(path);
                    read = File.Exists(path) ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
                }
                catch (Exception e) when (e is IOException || e is Newtonsoft.Json.JsonException)
                {
                    return;
                }
                changed = read.Keys.Union(values.Keys).Where(k => read.GetValueOrDefault(k) != values.GetValueOrDefault(k)).ToList();
                values = read;
            }
            foreach (var observer in observers.Where(o => changed.Contains(o.Key)).ToList())
                observer.Callback(new NSObservedChange());
        }

        private class Observer : IDisposable
        {
            private readonly Action dispose;

            public Observer(Action dispose)
            {
                this.dispose = dispose;
            }

            public void Dispose() => dispose();
        }
    }
}

namespace Foundation
{
    public class NSUserNotification : NSObject
    {
        public string Title { get; set; }

        public string InformativeText { get; set; }
    }

    public class NSUserNotificationCenter : NSObject
    {
        public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new NSUserNotificationCenter();

        /// <summary>
        /// Only writes a line to standard output in this stub, unlike Xamarin.Mac, which shows the
        /// notification to the user.
        /// </summary>
        public void DeliverNotification(NSUserNotification notification) => System.Console.WriteLine($"notification {notification.Title}: {notification.InformativeText}");
    }
}

// Stand-in for Xamarin.Mac's ObjCRuntime: the Objective-C runtime as a table of managed objects
// behind GC handles, with selectors, classes and framework constants as named handles.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Foundation;

namespace ObjCRuntime
{
    public enum BindingImplOptions { Optimizable = 2 }
    public enum PlatformName { MacOSX = 1 }
    public enum ArgumentSemantic { None = -1, Assign = 0, Copy = 1, Retain = 2 }

    [AttributeUsage(AttributeTargets.All)]
    public class BindingImplAttribute : Attribute
    {
        public BindingImplAttribute(BindingImplOptions options) { }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class IntroducedAttribute : Attribute
    {
        public IntroducedAttribute(PlatformName platform, int major, int minor) { }
    }

    public class Selector
    {
        public Selector(string name)
        {
            Handle = GetHandle(name);
        }

        public IntPtr Handle { get; }

        public static IntPtr GetHandle(string name) => Runtime.Named(name);
    }

    public static class Class
    {
        public static IntPtr GetHandle(string name) => Runtime.Named(name);
    }

    public static class Dlfcn
    {
        /// <summary>
        /// Loads nothing and only names the path in this stub, unlike Xamarin.Mac, which opens the
        /// library with dlopen.
        /// </summary>
        public static IntPtr dlopen(string path, int mode) => Runtime.Named(path);

        public static int dlclose(IntPtr handle) => 0;

        /// <summary>
        /// Returns a handle for the symbol's name in this stub, unlike Xamarin.Mac, which reads the
        /// pointer stored at that symbol.
        /// </summary>
        public static IntPtr GetIntPtr(IntPtr handle, string symbol) => Runtime.Named(symbol);
    }

    /// <summary>
    /// Native objects are managed objects reached through GC handles; a message goes to the
    /// native class behind the receiver, or to the [Export] member of a managed NSObject.
    /// </summary>
    public static class Runtime
    {
        private static readonly ConcurrentDictionary<string, IntPtr> names = new ConcurrentDictionary<string, IntPtr>();

        public static IntPtr Register(object value) => value == null ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(value));

        public static object Get(IntPtr handle) => handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(handle).Target;

        public static IntPtr Named(string name) => names.GetOrAdd(name, Register);

        public static IntPtr Alloc(IntPtr classHandle, NSObject owner)
        {
            switch (Get(classHandle) as string)
            {
                case "SystemUtilities": return Register(new Dalrotia.Native.SystemUtilities());
                case "VPNManager": return Register(new Dalrotia.Native.VPNManager());
                default: return Register(owner);
            }
        }

        public static IntPtr Send(IntPtr receiver, IntPtr selector, params IntPtr[] args)
        {
            var name = (string)Get(selector);
            var target = Get(receiver);
            if (target is Dalrotia.Native.NativeObject native)
                return native.Send(receiver, name, args);
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == name);
            var parameters = method.GetParameters();
            var values = parameters.Select((p, i) => p.ParameterType == typeof(string) ? NSString.FromHandle(args[i]) : Get(args[i])).ToArray();
            var result = method.Invoke(target, values);
            return result is string text ? NSString.CreateNative(text) : (result as NSObject)?.Handle ?? IntPtr.Zero;
        }
    }
}

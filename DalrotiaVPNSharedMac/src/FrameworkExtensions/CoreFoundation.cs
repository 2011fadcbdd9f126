/*
 * Wraps raw Core Foundation handles so that disposing a wrapper releases its handle once. It also
 * loads the kCFBooleanTrue constant from the framework at type initialization, for use as a raw
 * dictionary value.
 */
using System;
using System.Runtime.InteropServices;

using Foundation;

using ObjCRuntime;

namespace Dalrotia.VPN.Shared.Mac.FrameworkExtensions
{
    public class CoreFoundationObject : NSObject
    {
        public CoreFoundationObject(IntPtr handle)
            : base(handle)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // Zeroing the handle after the release makes a second Dispose call a no-op here, and
            // the base Dispose then sees no handle.
            if (Handle != IntPtr.Zero)
            {
                CoreFoundationFramework.SafeRelease(Handle);
                Handle = IntPtr.Zero;
            }

            base.Dispose(disposing);
        }
    }

    public static class CoreFoundationFramework
    {
        private const string CoreFoundationFrameworkPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        static CoreFoundationFramework()
        {
            // If the framework cannot be opened, BooleanTrue stays IntPtr.Zero.
            var handle = Dlfcn.dlopen(CoreFoundationFrameworkPath, 0);
            if (handle != IntPtr.Zero)
            {
                try
                {
                    BooleanTrue = Dlfcn.GetIntPtr(handle, "kCFBooleanTrue");
                }
                finally
                {
                    Dlfcn.dlclose(handle);
                }
            }
        }

        public static IntPtr BooleanTrue { get; private set; }

        [DllImport(CoreFoundationFrameworkPath, EntryPoint = "CFRelease")]
        private static extern void CFRelease(IntPtr obj);

        /// <summary>
        /// The zero check lets callers pass out-parameters that a failed native call left unset, as
        /// the finally blocks in SecurityFramework do.
        /// </summary>
        public static void SafeRelease(IntPtr ptr)
        {
            if (ptr != IntPtr.Zero)
            {
                CFRelease(ptr);
            }
        }
    }
}

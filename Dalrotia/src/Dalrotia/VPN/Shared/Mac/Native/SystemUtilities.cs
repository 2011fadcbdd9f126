/*
 * Wraps a native Objective-C class named SystemUtilities so managed code can read a default
 * interface name and a UUID string, and get a 64-bit value for a named interface. Each member
 * sends one Objective-C message through the objc_msgSend wrappers in ApiDefinition.Messaging. When
 * IsDirectBinding is true it sends to Handle; otherwise it uses objc_msgSendSuper on SuperHandle.
 * Every constructor sets IsDirectBinding by comparing the instance's runtime assembly with the
 * Messaging assembly. Selector and class pointers are looked up once, in static readonly fields.
 */
using System;
using System.ComponentModel;
using System.Runtime;
using Foundation;
using CoreFoundation;
using bool_objc = System.SByte;
using ObjCRuntime;
namespace Dalrotia.VPN.Shared.Mac.Native
{
    /// <summary>
    /// The true argument marks this type as a wrapper for an existing native class of that name,
    /// rather than a new class to register with the runtime.
    /// </summary>
    [Register("SystemUtilities", true)]
    public class SystemUtilities : NSObject
    {
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private const string selGetDefaultInterfaceName = "getDefaultInterfaceName";
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private const string selGetTrafficForInterface_ = "getTrafficForInterface:";
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private const string selQuerySystemUUID = "querySystemUUID";
        public override IntPtr ClassHandle {
            get { return class_ptr; }
        }

        /// <summary>
        /// NSObjectFlag.Empty stops NSObject from allocating and initialising on its own, so this
        /// constructor can send init itself and pass the returned pointer to InitializeHandle.
        /// </summary>
        [Export("init")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public SystemUtilities() : base(NSObjectFlag.Empty)
        {
            // This is true only when the concrete type lives in the same assembly as Messaging. A
            // subclass from another assembly gets false, so its calls go to the native superclass
            // implementation.
            IsDirectBinding = GetType().Assembly == ApiDefinition.Messaging.this_assembly;

            if (IsDirectBinding)
            {
                InitializeHandle(ApiDefinition.Messaging.IntPtr_objc_msgSend(Handle, ObjCRuntime.Selector.GetHandle("init")), "init");
            }
            else
            {
                InitializeHandle(ApiDefinition.Messaging.IntPtr_objc_msgSendSuper(SuperHandle, ObjCRuntime.Selector.GetHandle("init")), "init");
            }
        }
        /// <summary>
        /// For subclasses that perform their own initialisation; no native init message is sent
        /// here.
        /// </summary>
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected SystemUtilities(NSObjectFlag t) : base(t)
        {
            IsDirectBinding = GetType().Assembly == ApiDefinition.Messaging.this_assembly;
        }
        /// <summary>
        /// Adopts an existing native instance pointer as is, without sending init.
        /// </summary>
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected internal SystemUtilities(IntPtr handle) : base(handle)
        {
            IsDirectBinding = GetType().Assembly == ApiDefinition.Messaging.this_assembly;
        }

        [Export("getTrafficForInterface:")]
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual ulong GetTrafficForInterface(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            // Allocates a native NSString from the managed string; the pointer must be released
            // after the call.
            var nsname = NSString.CreateNative(name);
            ulong res;
            if (IsDirectBinding)
            {
                res = ApiDefinition.Messaging.UInt64_objc_msgSend_IntPtr(this.Handle, selGetTrafficForInterface_Handle, nsname);
            }
            else
            {
                res = ApiDefinition.Messaging.UInt64_objc_msgSendSuper_IntPtr(this.SuperHandle, selGetTrafficForInterface_Handle, nsname);
            }
            // Released only after the send returns, so the native method sees a live string for
            // the whole call.
            NSString.ReleaseNative(nsname);
            return res;
        }

        /// <summary>
        /// Looked up once when the type loads and shared by all instances.
        /// </summary>
        private static readonly IntPtr selGetDefaultInterfaceNameHandle = ObjCRuntime.Selector.GetHandle ("getDefaultInterfaceName");
        private static readonly IntPtr selGetTrafficForInterface_Handle = ObjCRuntime.Selector.GetHandle ("getTrafficForInterface:");
        private static readonly IntPtr selQuerySystemUUIDHandle = ObjCRuntime.Selector.GetHandle ("querySystemUUID");
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("SystemUtilities");

        /// <summary>
        /// Each read sends the message again; nothing is cached. NSString.FromHandle turns a zero
        /// pointer into null, so a nil native result reaches callers as null.
        /// </summary>
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual string DefaultInterfaceName
        {
            [Export ("getDefaultInterfaceName")]
            get
            {
                if (IsDirectBinding) {
                    return NSString.FromHandle (ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, selGetDefaultInterfaceNameHandle));
                } else {
                    return NSString.FromHandle (ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selGetDefaultInterfaceNameHandle));
                }
            }
        }
        /// <summary>
        /// Despite the verb in its name, this is a read-only property that queries the native side
        /// on every access.
        /// </summary>
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual string QuerySystemUUID
        {
            [Export ("querySystemUUID")]
            get
            {
                if (IsDirectBinding) {
                    return NSString.FromHandle (ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, selQuerySystemUUIDHandle));
                } else {
                    return NSString.FromHandle (ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selQuerySystemUUIDHandle));
                }
            }
        }
    }
}

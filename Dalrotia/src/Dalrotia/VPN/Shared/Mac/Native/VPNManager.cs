/*
 * Wraps a native Objective-C class named VPNManager: it creates a profile from an address, a
 * device id and a token, starts and stops, and reads and writes three string properties. Every
 * member follows the same steps: reject null arguments, turn managed strings into temporary native
 * NSStrings, then send the selector. The selector goes through objc_msgSend on Handle when
 * IsDirectBinding is true, or through objc_msgSendSuper on SuperHandle otherwise. Last, the
 * temporary strings are released. None of the void calls reports success or failure to managed
 * code.
 */
using System;
using System.ComponentModel;
using System.Runtime;
using Foundation;
using CoreFoundation;
using ObjCRuntime;
namespace Dalrotia.VPN.Shared.Mac.Native
{
    /// <summary>
    /// The true argument marks this as a wrapper for an existing native class named VPNManager, not
    /// a new class to register.
    /// </summary>
    [Register("VPNManager", true)]
    public class VPNManager : NSObject
    {
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private const string selCreateVpnProfile_DeviceId_AuthTocken_Target_Response_ = "createVpnProfile:deviceId:authTocken:Target:Response:";
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private const string selLocalIdentifier = "localIdentifier";
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private const string selRemoteIdentifier = "remoteIdentifier";
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private const string selServerAddress = "serverAddress";
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private const string selSetLocalIdentifier_ = "setLocalIdentifier:";
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private const string selSetRemoteIdentifier_ = "setRemoteIdentifier:";
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private const string selSetServerAddress_ = "setServerAddress:";
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private const string selStartVPN = "startVPN";
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private const string selStopVPN = "stopVPN";
        public override IntPtr ClassHandle {
            get { return class_ptr; }
        }

        /// <summary>
        /// The base call with NSObjectFlag.Empty skips NSObject's own allocation, so the handle
        /// comes from the init message sent below.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [Export("init")]
        public VPNManager() : base(NSObjectFlag.Empty)
        {
            // This is false for subclasses declared in another assembly. Their calls then go
            // through objc_msgSendSuper to the native VPNManager implementation.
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
        /// For subclasses that initialise the native object themselves; no init is sent.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        protected VPNManager(NSObjectFlag t) : base(t)
        {
            IsDirectBinding = GetType().Assembly == ApiDefinition.Messaging.this_assembly;
        }
        /// <summary>
        /// Wraps an existing native VPNManager pointer without sending init.
        /// </summary>
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected internal VPNManager(IntPtr handle) : base(handle)
        {
            IsDirectBinding = GetType().Assembly == ApiDefinition.Messaging.this_assembly;
        }

        /// <summary>
        /// All five arguments are required. The checks run before any native string is allocated,
        /// so an ArgumentNullException leaves nothing to release. The arguments map in order to the
        /// five colon-separated parts of the selector: addr, deviceID, authToken, target, response.
        /// </summary>
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [Export("createVpnProfile:deviceId:authTocken:Target:Response:")]
        public virtual void CreateVpnProfile(string addr, string deviceID, string authToken, NSObject target, Selector response)
        {
            if (addr == null)
                throw new ArgumentNullException("addr");
            if (deviceID == null)
                throw new ArgumentNullException("deviceID");
            if (authToken == null)
                throw new ArgumentNullException("authToken");
            if (target == null)
                throw new ArgumentNullException("target");
            if (response == null)
                throw new ArgumentNullException("response");
            // The three native strings stay alive until the release calls after the send.
            var naddr = NSString.CreateNative(addr);
            var ndeviceID = NSString.CreateNative(deviceID);
            var nauthToken = NSString.CreateNative(authToken);
            if (IsDirectBinding)
            {
                // Only the raw pointers of target and response are passed. This method keeps no
                // managed reference to target after it returns.
                ApiDefinition.Messaging.void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr(this.Handle, selCreateVpnProfile_DeviceId_AuthTocken_Target_Response_Handle, naddr, ndeviceID, nauthToken, target.Handle, response.Handle);
            }
            else
            {
                ApiDefinition.Messaging.void_objc_msgSendSuper_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr(this.SuperHandle, selCreateVpnProfile_DeviceId_AuthTocken_Target_Response_Handle, naddr, ndeviceID, nauthToken, target.Handle, response.Handle);
            }
            // Each string from CreateNative is released exactly once, after the message has been
            // delivered.
            NSString.ReleaseNative(naddr);
            NSString.ReleaseNative(ndeviceID);
            NSString.ReleaseNative(nauthToken);
        }

        /// <summary>
        /// Sends startVPN with no arguments and returns nothing, so managed code gets no result
        /// from this call.
        /// </summary>
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [Export("startVPN")]
        public virtual void StartVPN()
        {
            if (IsDirectBinding)
            {
                ApiDefinition.Messaging.void_objc_msgSend(this.Handle, selStartVPNHandle);
            }
            else
            {
                ApiDefinition.Messaging.void_objc_msgSendSuper(this.SuperHandle, selStartVPNHandle);
            }
        }

        /// <summary>
        /// Same shape as StartVPN: an argument-less void send of stopVPN.
        /// </summary>
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        [Export("stopVPN")]
        public virtual void StopVPN()
        {
            if (IsDirectBinding)
            {
                ApiDefinition.Messaging.void_objc_msgSend(this.Handle, selStopVPNHandle);
            }
            else
            {
                ApiDefinition.Messaging.void_objc_msgSendSuper(this.SuperHandle, selStopVPNHandle);
            }
        }

        /// <summary>
        /// Selector pointers are resolved once per type load. The getter and setter selectors are
        /// used by the three string properties below.
        /// </summary>
        private static readonly IntPtr selCreateVpnProfile_DeviceId_AuthTocken_Target_Response_Handle = ObjCRuntime.Selector.GetHandle ("createVpnProfile:deviceId:authTocken:Target:Response:");
        private static readonly IntPtr selLocalIdentifierHandle = ObjCRuntime.Selector.GetHandle ("localIdentifier");
        private static readonly IntPtr selRemoteIdentifierHandle = ObjCRuntime.Selector.GetHandle ("remoteIdentifier");
        private static readonly IntPtr selServerAddressHandle = ObjCRuntime.Selector.GetHandle ("serverAddress");
        private static readonly IntPtr selSetLocalIdentifier_Handle = ObjCRuntime.Selector.GetHandle ("setLocalIdentifier:");
        private static readonly IntPtr selSetRemoteIdentifier_Handle = ObjCRuntime.Selector.GetHandle ("setRemoteIdentifier:");
        private static readonly IntPtr selSetServerAddress_Handle = ObjCRuntime.Selector.GetHandle ("setServerAddress:");
        private static readonly IntPtr selStartVPNHandle = ObjCRuntime.Selector.GetHandle ("startVPN");
        private static readonly IntPtr selStopVPNHandle = ObjCRuntime.Selector.GetHandle ("stopVPN");
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        private static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("VPNManager");
        /// <summary>
        /// The Copy semantic in the Export attributes declares copy behaviour for the property. The
        /// setter relies on this, because it releases its temporary NSString right after the send.
        /// </summary>
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual string LocalIdentifier
        {
            [Export("localIdentifier", ArgumentSemantic.Copy)]
            get
            {
                if (IsDirectBinding) {
                    // A nil result from the native getter comes back as null, because
                    // NSString.FromHandle maps a zero pointer to null.
                    return NSString.FromHandle (ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, selLocalIdentifierHandle));
                } else {
                    return NSString.FromHandle (ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selLocalIdentifierHandle));
                }
            }
            [Export("setLocalIdentifier:", ArgumentSemantic.Copy)]
            set
            {
                // Null is rejected, so this setter cannot be used to clear the value on the native
                // side.
                if (value == null)
                    throw new ArgumentNullException("value");
                // The temporary native string lives only for the duration of the send.
                var nsvalue = NSString.CreateNative(value);
                if (IsDirectBinding)
                {
                    ApiDefinition.Messaging.void_objc_msgSend_IntPtr(this.Handle, selSetLocalIdentifier_Handle, nsvalue);
                }
                else
                {
                    ApiDefinition.Messaging.void_objc_msgSendSuper_IntPtr(this.SuperHandle, selSetLocalIdentifier_Handle, nsvalue);
                }
                NSString.ReleaseNative(nsvalue);
            }
        }
        /// <summary>
        /// Same getter and setter pattern as LocalIdentifier, using the remoteIdentifier selectors.
        /// </summary>
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual string RemoteIdentifier
        {
            [Export("remoteIdentifier", ArgumentSemantic.Copy)]
            get
            {
                if (IsDirectBinding) {
                    return NSString.FromHandle (ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, selRemoteIdentifierHandle));
                } else {
                    return NSString.FromHandle (ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selRemoteIdentifierHandle));
                }
            }
            [Export("setRemoteIdentifier:", ArgumentSemantic.Copy)]
            set
            {
                // Null is rejected before any native allocation.
                if (value == null)
                    throw new ArgumentNullException("value");
                var nsvalue = NSString.CreateNative(value);
                if (IsDirectBinding)
                {
                    ApiDefinition.Messaging.void_objc_msgSend_IntPtr(this.Handle, selSetRemoteIdentifier_Handle, nsvalue);
                }
                else
                {
                    ApiDefinition.Messaging.void_objc_msgSendSuper_IntPtr(this.SuperHandle, selSetRemoteIdentifier_Handle, nsvalue);
                }
                NSString.ReleaseNative(nsvalue);
            }
        }
        /// <summary>
        /// Same getter and setter pattern as LocalIdentifier, using the serverAddress selectors.
        /// </summary>
        [BindingImpl(global::ObjCRuntime.BindingImplOptions.Optimizable)]
        public virtual string ServerAddress
        {
            [Export("serverAddress", ArgumentSemantic.Copy)]
            get
            {
                if (IsDirectBinding) {
                    return NSString.FromHandle (ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, selServerAddressHandle));
                } else {
                    return NSString.FromHandle (ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selServerAddressHandle));
                }
            }
            [Export("setServerAddress:", ArgumentSemantic.Copy)]
            set
            {
                // A null address throws here, before anything is sent to the native object.
                if (value == null)
                    throw new ArgumentNullException("value");
                var nsvalue = NSString.CreateNative(value);
                if (IsDirectBinding)
                {
                    ApiDefinition.Messaging.void_objc_msgSend_IntPtr(this.Handle, selSetServerAddress_Handle, nsvalue);
                }
                else
                {
                    ApiDefinition.Messaging.void_objc_msgSendSuper_IntPtr(this.SuperHandle, selSetServerAddress_Handle, nsvalue);
                }
                // Released after the setter message, matching the CreateNative call above.
                NSString.ReleaseNative(nsvalue);
            }
        }
    }
}

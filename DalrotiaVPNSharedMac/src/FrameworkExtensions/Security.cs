/*
 * Binds Security framework calls that the managed Security API does not expose: keychain access
 * objects, ACLs, trusted applications and persistent references. Each public wrapper calls a
 * P/Invoke in NativeMethods and turns any non-success status into SecurityException through
 * VerifyStatusCode. Returned handles are wrapped in CoreFoundationObject or CoreFoundationData, so
 * disposing the wrapper releases the handle. The static constructor reads the dictionary-key
 * constants from the framework, so first use of any member loads them. SecRecordReference gets a
 * keychain item handle either from a persistent reference or from a record's class and service.
 */
using System;
using System.Runtime.InteropServices;

using CoreFoundation;

using Foundation;

using ObjCRuntime;

using Security;

namespace Dalrotia.VPN.Shared.Mac.FrameworkExtensions
{
    public static class SecurityFramework
    {
        private const string SecurityFrameworkPath = "/System/Library/Frameworks/Security.framework/Security";

        static SecurityFramework()
        {
            // The keys are read once per process; if dlopen fails, every key property stays
            // IntPtr.Zero.
            var handle = Dlfcn.dlopen(SecurityFrameworkPath, 0);
            if (handle != System.IntPtr.Zero)
            {
                try
                {
                    // GetIntPtr reads the pointer stored at the exported symbol, which is the key
                    // object itself rather than the symbol's address.
                    SecAttrAccess = Dlfcn.GetIntPtr(handle, "kSecAttrAccess");
                    SecReturnRef = Dlfcn.GetIntPtr(handle, "kSecReturnRef");
                    SecClass = Dlfcn.GetIntPtr(handle, "kSecClass");
                    SecService = Dlfcn.GetIntPtr(handle, "kSecAttrService");
                    SecValuePersistentRef = Dlfcn.GetIntPtr(handle, "kSecValuePersistentRef");
                }
                finally
                {
                    Dlfcn.dlclose(handle);
                }
            }
        }

        public static IntPtr SecAttrAccess { get; private set; }

        public static IntPtr SecReturnRef { get; private set; }

        public static IntPtr SecClass { get; private set; }

        public static IntPtr SecService { get; private set; }

        public static IntPtr SecValuePersistentRef { get; private set; }

        /// <summary>
        /// The path is marshalled as a C string; the caller owns the returned wrapper and releases
        /// the handle by disposing it.
        /// </summary>
        public static CoreFoundationObject SecTrustedApplicationCreateFromPath(string path)
        {
            VerifyStatusCode(NativeMethods.SecTrustedApplicationCreateFromPath(path, out var securityAccess));
            return new CoreFoundationObject(securityAccess);
        }

        public static CoreFoundationObject SecAccessCreate(CFString descriptor, NSArray trustedlist)
        {
            VerifyStatusCode(NativeMethods.SecAccessCreate(descriptor.Handle, trustedlist.Handle, out var accessRef));
            return new CoreFoundationObject(accessRef);
        }

        public static CoreFoundationObject SecKeychainItemCopyAccess(IntPtr keyChainRecordRef)
        {
            VerifyStatusCode(NativeMethods.SecKeychainItemCopyAccess(keyChainRecordRef, out var accessRef));
            return new CoreFoundationObject(accessRef);
        }

        /// <summary>
        /// The native ACL array is released in the finally block, after its entries have been
        /// turned into managed wrappers, and also when the status check throws.
        /// </summary>
        public static CoreFoundationObject[] SecAccessCopyACLList(CoreFoundationObject accessData)
        {
            var result = NativeMethods.SecAccessCopyACLList(accessData.Handle, out var aclDataRef);

            try
            {
                VerifyStatusCode(result);
                return NSArray.ArrayFromHandle<CoreFoundationObject>(aclDataRef);
            }
            finally
            {
                CoreFoundationFramework.SafeRelease(aclDataRef);
            }
        }

        /// <summary>
        /// Both copied handles are released in the finally block, whatever the status; a null
        /// application-list handle yields an empty array instead of a failed conversion.
        /// </summary>
        public static void SecACLCopyContents(CoreFoundationObject aclData, out CoreFoundationObject[] applications, out CFString description, out ushort promptSelector)
        {
            var result = NativeMethods.SecACLCopyContents(aclData.Handle, out var applicationsHandle, out var descriptionHandle, out promptSelector);

            try
            {
                VerifyStatusCode(result);
                applications = applicationsHandle != IntPtr.Zero
                    ? NSArray.ArrayFromHandle<CoreFoundationObject>(applicationsHandle)
                    : new CoreFoundationObject[0];
                description = new CFString(descriptionHandle);
            }
            finally
            {
                CoreFoundationFramework.SafeRelease(applicationsHandle);
                CoreFoundationFramework.SafeRelease(descriptionHandle);
            }
        }

        /// <summary>
        /// Returns the raw handle unwrapped, so the caller takes ownership; FromRecord wraps it in
        /// a SecRecordReference.
        /// </summary>
        public static IntPtr SecItemCopyMatching(NSDictionary dictionary)
        {
            VerifyStatusCode(NativeMethods.SecItemCopyMatching(dictionary.Handle, out var resultHandle));
            return resultHandle;
        }

        public static CoreFoundationData SecTrustedApplicationCopyData(CoreFoundationObject appData)
        {
            VerifyStatusCode(NativeMethods.SecTrustedApplicationCopyData(appData.Handle, out var dataHandle));
            return new CoreFoundationData(dataHandle);
        }

        public static SecRecordReference SecKeychainItemCopyFromPersistentReference(
            SecRecordPersistentReference persistentDataReference)
        {
            VerifyStatusCode(NativeMethods.SecKeychainItemCopyFromPersistentReference(persistentDataReference.Data.Handle, out var dataHandle));
            return new SecRecordReference(dataHandle);
        }

        /// <summary>
        /// Only Success passes. Every other code, including a not-found result, becomes an
        /// exception.
        /// </summary>
        private static void VerifyStatusCode(SecStatusCode secStatusCode)
        {
            if (secStatusCode != SecStatusCode.Success)
            {
                throw new SecurityException(secStatusCode);
            }
        }

        /// <summary>
        /// Each Introduced attribute records the earliest macOS version that has the function.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport(SecurityFrameworkPath, EntryPoint = "SecTrustedApplicationCreateFromPath")]
            [Introduced(PlatformName.MacOSX, 10, 2)]
            public static extern SecStatusCode SecTrustedApplicationCreateFromPath([MarshalAs(UnmanagedType.LPStr)] string path, out IntPtr handle);

            [DllImport(SecurityFrameworkPath, EntryPoint = "SecAccessCreate")]
            [Introduced(PlatformName.MacOSX, 10, 2)]
            public static extern SecStatusCode SecAccessCreate(IntPtr descriptor, IntPtr trustedlist, out IntPtr accessRef);

            [DllImport(SecurityFrameworkPath, EntryPoint = "SecKeychainItemCopyAccess")]
            [Introduced(PlatformName.MacOSX, 10, 2)]
            public static extern SecStatusCode SecKeychainItemCopyAccess(IntPtr itemRef, out IntPtr accessRef);

            [DllImport(SecurityFrameworkPath, EntryPoint = "SecAccessCopyACLList")]
            [Introduced(PlatformName.MacOSX, 10, 2)]
            public static extern SecStatusCode SecAccessCopyACLList(IntPtr accessRef, out IntPtr aclList);

            [DllImport(SecurityFrameworkPath, EntryPoint = "SecACLCopyContents")]
            [Introduced(PlatformName.MacOSX, 10, 7)]
            public static extern SecStatusCode SecACLCopyContents(IntPtr aclRef, out IntPtr applicationList, out IntPtr description, out ushort promptSelector);

            [DllImport(SecurityFrameworkPath, EntryPoint = "SecItemCopyMatching")]
            public static extern SecStatusCode SecItemCopyMatching(
                IntPtr query,
                out IntPtr result);

            [DllImport(SecurityFrameworkPath, EntryPoint = "SecTrustedApplicationCopyData")]
            public static extern SecStatusCode SecTrustedApplicationCopyData(IntPtr appRef, out IntPtr data);

            [DllImport(SecurityFrameworkPath, EntryPoint = "SecKeychainItemCopyFromPersistentReference")]
            public static extern SecStatusCode SecKeychainItemCopyFromPersistentReference(
                IntPtr persistentItemRef,
                out IntPtr itemRef);
        }
    }

    /// <summary>
    /// Holds a keychain item handle and releases it on dispose, like its base class.
    /// </summary>
    public class SecRecordReference : CoreFoundationObject
    {
        public SecRecordReference(IntPtr handle)
            : base(handle)
        {
        }

        public static SecRecordReference FromPersistentReference(SecRecordPersistentReference persistentReference)
        {
            return SecurityFramework.SecKeychainItemCopyFromPersistentReference(persistentReference);
        }

        /// <summary>
        /// Builds a fresh query holding only the return-reference flag plus the record's class and
        /// service, so label, value and other attributes do not narrow the match.
        /// </summary>
        public static SecRecordReference FromRecord(SecRecord record)
        {
            var query = record.ToDictionary();
            var dictionary = new NSMutableDictionary();
            // Passing kCFBooleanTrue under the return-reference key asks the keychain for the item
            // reference instead of its data.
            dictionary.LowlevelSetObject(CoreFoundationFramework.BooleanTrue, SecurityFramework.SecReturnRef);
            dictionary.LowlevelSetObject(query.LowlevelObjectForKey(SecurityFramework.SecClass), SecurityFramework.SecClass);
            dictionary.LowlevelSetObject(query.LowlevelObjectForKey(SecurityFramework.SecService), SecurityFramework.SecService);
            return new SecRecordReference(SecurityFramework.SecItemCopyMatching(dictionary));
        }
    }

    /// <summary>
    /// Carries the raw persistent-reference bytes as given; FromNSData only stores them.
    /// </summary>
    public class SecRecordPersistentReference
    {
        private SecRecordPersistentReference(NSData data)
        {
            Data = data;
        }

        public NSData Data { get; }

        public static SecRecordPersistentReference FromNSData(NSData data)
        {
            return new SecRecordPersistentReference(data);
        }
    }

    /// <summary>
    /// NSData subclass with the same release-on-dispose handling as CoreFoundationObject, for data
    /// that a Security call copies out.
    /// </summary>
    public class CoreFoundationData : NSData
    {
        public CoreFoundationData(IntPtr handle)
            : base(handle)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (Handle != IntPtr.Zero)
            {
                CoreFoundationFramework.SafeRelease(Handle);
                Handle = IntPtr.Zero;
            }

            base.Dispose(disposing);
        }
    }
}

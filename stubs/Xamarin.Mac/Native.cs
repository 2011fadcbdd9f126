// Stand-in for the native side: the entry points of stubs/native call these methods, which play
// the Objective-C runtime, the Security framework on the in-memory keychain, and the two native
// classes the binding library wraps (SystemUtilities, VPNManager).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Foundation;
using NetworkExtension;
using ObjCRuntime;
using Security;

namespace Dalrotia.Native
{
    public abstract class NativeObject
    {
        public abstract IntPtr Send(IntPtr self, string selector, IntPtr[] args);
    }

    public class SystemUtilities : NativeObject
    {
        public override IntPtr Send(IntPtr self, string selector, IntPtr[] args)
        {
            switch (selector)
            {
                case "getDefaultInterfaceName":
                    var route = File.ReadLines("/proc/net/route").Skip(1).Select(l => l.Split('\t')).FirstOrDefault(f => f[1] == "00000000");
                    return route == null ? IntPtr.Zero : NSString.CreateNative(route[0]);
                case "getTrafficForInterface:":
                    var statistics = $"/sys/class/net/{NSString.FromHandle(args[0])}/statistics/";
                    return (IntPtr)(long.Parse(File.ReadAllText(statistics + "rx_bytes")) + long.Parse(File.ReadAllText(statistics + "tx_bytes")));
                case "querySystemUUID":
                    return NSString.CreateNative(File.ReadAllText("/etc/machine-id").Trim());
                default:
                    return self;
            }
        }
    }

    /// <summary>
    /// Device stand-in for the native VPN manager: keeps its properties, saves its profile to the
    /// system VPN stand-in and starts or stops that VPN.
    /// </summary>
    public class VPNManager : NativeObject
    {
        private string localIdentifier;
        private string remoteIdentifier;
        private string serverAddress;

        public override IntPtr Send(IntPtr self, string selector, IntPtr[] args)
        {
            var manager = NEVpnManager.SharedManager;
            switch (selector)
            {
                case "localIdentifier": return NSString.CreateNative(localIdentifier);
                case "remoteIdentifier": return NSString.CreateNative(remoteIdentifier);
                case "serverAddress": return NSString.CreateNative(serverAddress);
                case "setLocalIdentifier:": localIdentifier = NSString.FromHandle(args[0]); break;
                case "setRemoteIdentifier:": remoteIdentifier = NSString.FromHandle(args[0]); break;
                case "setServerAddress:": serverAddress = NSString.FromHandle(args[0]); break;
                case "createVpnProfile:deviceId:authTocken:Target:Response:":
                    manager.ProtocolConfiguration = new NEVpnProtocolIke2
                    {
                        ServerAddress = NSString.FromHandle(args[0]),
                        Username = NSString.FromHandle(args[1]),
                        PasswordReference = NSData.FromString(NSString.FromHandle(args[2])),
                        RemoteIdentifier = remoteIdentifier,
                        LocalIdentifier = localIdentifier
                    };
                    manager.Enabled = true;
                    manager.SaveToPreferencesAsync().Wait();
                    Runtime.Send(args[3], args[4]);
                    break;
                case "startVPN": manager.Connection.StartVpnTunnel(out _); break;
                case "stopVPN": manager.Connection.StopVpnTunnel(); break;
            }
            return self;
        }
    }

    internal static unsafe class Exports
    {
        private static IntPtr library;

        [ModuleInitializer]
        internal static void Initialize()
        {
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += Resolve;
        }

        private static IntPtr Resolve(Assembly assembly, string name)
        {
            if (!name.StartsWith("/usr/lib/libobjc") && !name.StartsWith("/System/Library/Frameworks/"))
                return IntPtr.Zero;
            lock (typeof(Exports))
            {
                if (library != IntPtr.Zero)
                    return library;
                var loaded = NativeLibrary.Load(Path.Combine(Path.GetDirectoryName(typeof(Exports).Assembly.Location), "libxamarinmac.so"));
                Set(loaded, "objc_msgSend", &MsgSend);
                // The superclass send goes to the same handler as a plain send in this stub,
                // unlike the Objective-C runtime, which starts the method lookup at the
                // superclass.
                Set(loaded, "objc_msgSendSuper", &MsgSend);
                Set(loaded, "CFRelease", &Release);
                Set(loaded, "SecTrustedApplicationCreateFromPath", &TrustedApplicationCreateFromPath);
                Set(loaded, "SecAccessCreate", &AccessCreate);
                Set(loaded, "SecKeychainItemCopyAccess", &KeychainItemCopyAccess);
                Set(loaded, "SecAccessCopyACLList", &AccessCopyACLList);
                Set(loaded, "SecACLCopyContents", &ACLCopyContents);
                Set(loaded, "SecItemCopyMatching", &ItemCopyMatching);
                Set(loaded, "SecTrustedApplicationCopyData", &TrustedApplicationCopyData);
                Set(loaded, "SecKeychainItemCopyFromPersistentReference", &KeychainItemCopyFromPersistentReference);
                return library = loaded;
            }
        }

        private static void Set(IntPtr loaded, string name, delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr> entry)
        {
            Marshal.WriteIntPtr(NativeLibrary.GetExport(loaded, "p_" + name), (IntPtr)entry);
        }

        private static IntPtr Guard(Func<IntPtr> call, SecStatusCode failure = SecStatusCode.Param)
        {
            try
            {
                return call();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"native: {e}");
                return (IntPtr)(int)failure;
            }
        }

        private static IntPtr Out(IntPtr target, IntPtr value, bool found = true)
        {
            Marshal.WriteIntPtr(target, value);
            return (IntPtr)(int)(found ? SecStatusCode.Success : SecStatusCode.ItemNotFound);
        }

        private static NSMutableDictionary Find(IntPtr query) => SecKeyChain.Find((NSDictionary)Runtime.Get(query));

        [UnmanagedCallersOnly]
        private static IntPtr MsgSend(IntPtr r, IntPtr s, IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e) => Guard(() => Runtime.Send(r, s, a, b, c, d, e), SecStatusCode.Success);

        /// <summary>
        /// Releases nothing and returns zero in this stub, unlike Core Foundation, which decrements
        /// the object's retain count and frees it at zero.
        /// </summary>
        [UnmanagedCallersOnly]
        private static IntPtr Release(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f, IntPtr g) => IntPtr.Zero;

        /// <summary>
        /// The trusted application is only its path as a string in this stub, unlike the Security
        /// framework, which records the application's code identity.
        /// </summary>
        [UnmanagedCallersOnly]
        private static IntPtr TrustedApplicationCreateFromPath(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f, IntPtr g) => Guard(() => Out(b, NSString.CreateNative(Marshal.PtrToStringUTF8(a))));

        [UnmanagedCallersOnly]
        private static IntPtr AccessCreate(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f, IntPtr g) => Guard(() =>
        {
            var access = new NSMutableArray();
            access.Add(new Acl { Description = a, Applications = b });
            return Out(c, access.Handle);
        });

        [UnmanagedCallersOnly]
        private static IntPtr KeychainItemCopyAccess(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f, IntPtr g) => Guard(() => Out(b, ((NSDictionary)Runtime.Get(a)).LowlevelObjectForKey(Runtime.Named("kSecAttrAccess"))));

        /// <summary>
        /// Hands back the access object, a one-item array of Acl, as its own ACL list in this stub,
        /// unlike the Security framework, which returns a new array of ACL objects.
        /// </summary>
        [UnmanagedCallersOnly]
        private static IntPtr AccessCopyACLList(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f, IntPtr g) => Guard(() => Out(b, a));

        [UnmanagedCallersOnly]
        private static IntPtr ACLCopyContents(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f, IntPtr g) => Guard(() =>
        {
            var acl = (Acl)Runtime.Get(a);
            // The prompt selector is always written as zero in this stub, unlike the Security
            // framework, which reports the ACL's actual prompt flags.
            Marshal.WriteInt16(d, 0);
            Out(c, acl.Description);
            return Out(b, acl.Applications);
        });

        [UnmanagedCallersOnly]
        private static IntPtr ItemCopyMatching(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f, IntPtr g) => Guard(() =>
        {
            var item = Find(a);
            return Out(b, item?.Handle ?? IntPtr.Zero, item != null);
        });

        [UnmanagedCallersOnly]
        private static IntPtr TrustedApplicationCopyData(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f, IntPtr g) => Guard(() => Out(b, NSData.FromString(NSString.FromHandle(a)).Handle));

        [UnmanagedCallersOnly]
        private static IntPtr KeychainItemCopyFromPersistentReference(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f, IntPtr g) => Guard(() =>
        {
            var query = new NSMutableDictionary();
            query.LowlevelSetObject(a, Runtime.Named("kSecValuePersistentRef"));
            var item = Find(query.Handle);
            return Out(b, item?.Handle ?? IntPtr.Zero, item != null);
        });

        private class Acl : NSObject
        {
            public IntPtr Description { get; set; }

            public IntPtr Applications { get; set; }
        }
    }
}

using System;
using Dalrotia.VPN.Shared.Mac;
using Dalrotia.VPN.Shared.Mac.Extensions;
using Dalrotia.VPN.Shared.Mac.FrameworkExtensions;
using Dalrotia.VPN.Shared.Mac.Native;
using Foundation;
using NetworkExtension;
using Security;

namespace Dalrotia.Examples
{
    /// <summary>
    /// Calls the library members the app itself does not reach.
    /// </summary>
    public class Program : NSObject
    {
        public static void Main()
        {
            var utilities = new SystemUtilities();
            var name = utilities.DefaultInterfaceName;
            Console.WriteLine($"default interface {name}, traffic {utilities.GetTrafficForInterface(name)} bytes, uuid {utilities.QuerySystemUUID}");

            var manager = new VPNManager { ServerAddress = "127.0.0.1", RemoteIdentifier = "gateway", LocalIdentifier = "client" };
            manager.CreateVpnProfile(manager.ServerAddress, "device", "token", new Program(), new ObjCRuntime.Selector("profileCreated"));
            manager.StartVPN();
            Console.WriteLine($"system VPN {NEVpnManager.SharedManager.Connection.Status}");
            manager.StopVPN();

            var record = new SecRecord(SecKind.GenericPassword) { Service = "example", ValueData = NSData.FromString("secret") };
            record.SetTrustedApplications(new[] { "/usr/libexec/neagent" }, "example");
            SecKeyChain.Add(record);
            var reference = SecRecordReference.FromRecord(record);
            Console.WriteLine($"neagent trusted {reference.IsApplicationTrusted("/usr/libexec/neagent")}, other trusted {reference.IsApplicationTrusted("/usr/bin/other")}");

            Console.WriteLine($"IPsec ports open {new UdpPortScanner().AreIPSecPortsOpen().Result}");
        }

        [Export("profileCreated")]
        public void ProfileCreated()
        {
            Console.WriteLine($"profile created for {NEVpnManager.SharedManager.ProtocolConfiguration.ServerAddress}");
        }
    }
}

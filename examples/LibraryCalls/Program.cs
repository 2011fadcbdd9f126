/*
 * Runs a set of library members one after another against a server given by address, printing what
 * each returns. It reads network facts from SystemUtilities, stores the first argument as the
 * oe_api setting, registers services from VPN.OeConnector.dll in DiContainer, and signs in with a
 * token fetched from the server's test path. The access token and the system UUID then become the
 * credentials of a VPN profile, after which VPNManager, a keychain record with a
 * trusted-application list and a UDP port check are exercised. Later steps use results of earlier
 * ones, such as the signed-in token and the registered settings.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared.Core;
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
        /// <summary>
        /// The argument is the OE API address, written to the "oe_api" setting.
        /// </summary>
        public static void Main(string[] args)
        {
            var utilities = new SystemUtilities();
            var name = utilities.DefaultInterfaceName;
            Console.WriteLine($"default interface {name}, traffic {utilities.GetTrafficForInterface(name)} bytes, uuid {utilities.QuerySystemUUID}");

            var settings = new Settings();
            // args[0] is used below as a URL prefix, so it must end with "/" for
            // "test/token/alice" to form a valid path.
            settings.Set("oe_api", args[0]);
            DiContainer.SetInstance<ISettings>(settings);
            DiContainer.SetActivator<IWebViewer>(() => new WebViewer());
            var exportedTypes = DiContainer.GetExportedTypes(System.Reflection.Assembly.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VPN.OeConnector.dll")));
            DiContainer.Register<IOAuth>(exportedTypes);
            DiContainer.Register<IUserManagement>(exportedTypes);
            var oauth = DiContainer.Resolve<IOAuth>();
            oauth.ApplyTokenData(new HttpClient().GetStringAsync(args[0] + "test/token/alice").Result);
            var profile = (JsonApiClient<UserProfile>)DiContainer.GetValue("UserProfile");
            // Waits at most 10 seconds for the profile to load; if it never does, Value stays null
            // and the line below prints an empty email.
            SpinWait.SpinUntil(() => profile.Value != null, 10000);
            Console.WriteLine($"signed in as {profile.Value?.Email}");
            DiContainer.Resolve<IUserManagement>().OpenDashboard().Wait();

            var configurator = new VpnConfigurator("example profile", "example profile secret");
            configurator.ConfigureProfileAsync(new RegionConnectionSettings { Host = "127.0.0.1" }, new Credentials { UserName = utilities.QuerySystemUUID, Password = oauth.AccessToken }).Wait();
            Console.WriteLine($"profile authorization {configurator.GetProfileAuthorizationStatusAsync().Result}, keychain {configurator.DebugInformation["KeyChainAddStatusCode"]}");

            var manager = new VPNManager { ServerAddress = "127.0.0.1", RemoteIdentifier = "gateway", LocalIdentifier = "client" };
            // The new Program instance and the profileCreated selector are the target and action
            // called back once the profile exists; they reach ProfileCreated through its Export
            // name.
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

        /// <summary>
        /// The exported name must match the selector string passed to CreateVpnProfile.
        /// </summary>
        [Export("profileCreated")]
        public void ProfileCreated()
        {
            Console.WriteLine($"profile created for {NEVpnManager.SharedManager.ProtocolConfiguration.ServerAddress}");
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalrotia.VPN.Shared.Core;
using Dalrotia.VPN.Shared.Mac;
using Dalrotia.VPN.Shared.Mac.Extensions;
using Dalrotia.VPN.Shared.Mac.Native;
using Foundation;
using NetworkExtension;
using Security;
using Xunit;

namespace Dalrotia.Tests
{
    [Collection("SystemVpn")]
    public class MacLibraryTests
    {
        private static readonly RegionConnectionSettings Region = new RegionConnectionSettings { Host = "127.0.0.1" };
        private static readonly Credentials Device = new Credentials { UserName = "device", Password = "token" };

        public MacLibraryTests()
        {
            // Removing and then loading brings the shared manager's in-memory state in line with
            // the now empty preferences.
            NEVpnManager.SharedManager.RemoveFromPreferencesAsync().Wait();
            NEVpnManager.SharedManager.LoadFromPreferencesAsync().Wait();
            // The status is not checked, because ItemNotFound is expected when no earlier test
            // left a secret.
            SecKeyChain.Remove(new SecRecord(SecKind.GenericPassword) { Service = "TestRecord" });
        }

        [Fact]
        public void SystemUtilitiesReadsThisMachine()
        {
            var utilities = new SystemUtilities();
            // The default route is the row whose destination column is "00000000". Its first
            // column is the interface name.
            var route = File.ReadLines("/proc/net/route").Select(l => l.Split('\t')).First(f => f[1] == "00000000");
            Assert.Equal(route[0], utilities.DefaultInterfaceName);
            // Sums the received and sent byte counters. The library's reading, taken between two
            // samples, must lie between them because the counters only grow.
            Func<long> counter = () => new[] { "rx_bytes", "tx_bytes" }.Sum(f => long.Parse(File.ReadAllText($"/sys/class/net/{route[0]}/statistics/{f}")));
            var before = counter();
            var traffic = (long)utilities.GetTrafficForInterface(route[0]);
            Assert.InRange(traffic, before, counter());
            Assert.Equal(File.ReadAllText("/etc/machine-id").Trim(), utilities.QuerySystemUUID);
            Assert.Throws<ArgumentNullException>(() => utilities.GetTrafficForInterface(null));
        }

        [Fact]
        public async Task VpnManagerKeepsItsProfileAndDrivesTheSystemVpn()
        {
            var manager = new VPNManager { ServerAddress = "127.0.0.1", LocalIdentifier = "local", RemoteIdentifier = "remote" };
            Assert.Equal(("127.0.0.1", "local", "remote"), (manager.ServerAddress, manager.LocalIdentifier, manager.RemoteIdentifier));
            Assert.Throws<ArgumentNullException>(() => manager.ServerAddress = null);
            var target = new ResponseTarget();
            manager.CreateVpnProfile("10.8.0.1", "device", "token", target, new ObjCRuntime.Selector("done"));
            Assert.True(target.Called);
            Assert.Equal("10.8.0.1", NEVpnManager.SharedManager.ProtocolConfiguration.ServerAddress);
            manager.StartVPN();
            await Until(() => NEVpnManager.SharedManager.Connection.Status == NEVpnStatus.Connected);
            manager.StopVPN();
            await Until(() => NEVpnManager.SharedManager.Connection.Status == NEVpnStatus.Disconnected);
        }

        [Fact]
        public void ApplicationIdsAreStableHashesOfTheMachineId()
        {
            var ids = new MacVpnApplicationIds();
            // Both ids must be 40 lowercase hex characters, must differ from each other, and must
            // be the same for a new instance on the same machine.
            Assert.Matches("^[0-9a-f]{40}$", ids.ClientId);
            Assert.Matches("^[0-9a-f]{40}$", ids.TrackingId);
            Assert.NotEqual(ids.ClientId, ids.TrackingId);
            Assert.Equal(ids.ClientId, new MacVpnApplicationIds().ClientId);
        }

        [Fact]
        public async Task ConfiguratorCreatesUpdatesAndAuthorizesTheProfile()
        {
            var configurator = new VpnConfigurator("TestRecord", "test label");
            // Before any configuring, the profile counts as missing.
            Assert.Equal(ProfileAuthorizationStatus.Missing, await configurator.GetProfileAuthorizationStatusAsync());

            await configurator.ConfigureProfileAsync(Region, Device);
            var protocol = (NEVpnProtocolIke2)NEVpnManager.SharedManager.ProtocolConfiguration;
            Assert.True(NEVpnManager.SharedManager.Enabled);
            // The remote identifier is the gateway name, and the local identifier is the user name
            // joined to it with '@'.
            Assert.Equal(("127.0.0.1", "tunnel-gateway.example", "device@tunnel-gateway.example"), (protocol.ServerAddress, protocol.RemoteIdentifier, protocol.LocalIdentifier));
            var secret = SecKeyChain.QueryAsRecord(new SecRecord(SecKind.GenericPassword) { Service = "TestRecord" }, out _);
            Assert.Equal(("test label", "<shared-secret>"), (secret.Label, secret.ValueData.ToString()));
            // The shared secret exists but trusts no application yet, so the profile is
            // unauthorized.
            Assert.Equal(ProfileAuthorizationStatus.Unauthorized, await configurator.GetProfileAuthorizationStatusAsync());

            secret.SetTrustedApplications(new[] { "/usr/libexec/neagent" }, "neagent");
            SecKeyChain.Remove(secret);
            SecKeyChain.Add(secret);
            Assert.Equal(ProfileAuthorizationStatus.Authorized, await configurator.GetProfileAuthorizationStatusAsync());

            // Configuring again with new host and credentials must update the addresses and keep
            // the secret authorized.
            await configurator.ConfigureProfileAsync(new RegionConnectionSettings { Host = "127.0.0.2" }, new Credentials { UserName = "other", Password = "new" });
            protocol = (NEVpnProtocolIke2)NEVpnManager.SharedManager.ProtocolConfiguration;
            Assert.Equal(("127.0.0.2", "other@tunnel-gateway.example"), (protocol.ServerAddress, protocol.LocalIdentifier));
            Assert.Equal(ProfileAuthorizationStatus.Authorized, await configurator.GetProfileAuthorizationStatusAsync());
            Assert.Equal(SecStatusCode.Success, configurator.DebugInformation["KeyChainAddStatusCode"]);
        }

        [Fact]
        public async Task ConfiguratorRecreatesAProfileItCannotUpdate()
        {
            // A saved, enabled profile of the plain protocol type is set up first. The
            // configurator must replace it with IKEv2, and the test checks this by reloading from
            // preferences.
            NEVpnManager.SharedManager.ProtocolConfiguration = new NEVpnProtocol();
            NEVpnManager.SharedManager.Enabled = true;
            await NEVpnManager.SharedManager.SaveToPreferencesAsync();

            await new VpnConfigurator("TestRecord", "test label").ConfigureProfileAsync(Region, Device);

            await NEVpnManager.SharedManager.LoadFromPreferencesAsync();
            Assert.Equal("127.0.0.1", Assert.IsType<NEVpnProtocolIke2>(NEVpnManager.SharedManager.ProtocolConfiguration).ServerAddress);
        }

        [Fact]
        public async Task ConnectorConnectsAndDisconnects()
        {
            var connector = new VpnConnector(new VpnConfigurator("TestRecord", "test label"));
            var seen = new System.Collections.Concurrent.ConcurrentQueue<VpnStatus>();
            connector.StatusChanged += (s, e) => seen.Enqueue(connector.Status);

            await connector.StartConnectAsync(Region, "device", "token");
            await Until(() => connector.Status == VpnStatus.Connected);
            // Exactly Connecting and then Connected must be reported, in that order.
            Assert.Equal(new[] { VpnStatus.Connecting, VpnStatus.Connected }, seen);

            await connector.StartDisconnectAsync();
            await Until(() => connector.Status == VpnStatus.Disconnected);
        }

        [Fact]
        public async Task ConnectorThrowsWhenNoProfileCanBeStarted()
        {
            var connector = new VpnConnector(new UnsavedConfigurator());
            // xUnit's ThrowsAsync needs the exact type, so a derived exception would fail this
            // test. The configurator here saves nothing, so there is no profile to start.
            await Assert.ThrowsAsync<Exception>(() => connector.StartConnectAsync(Region, Device));
        }

        [Fact]
        public async Task PortScannerSeesOnlyEchoedPorts()
        {
            // socat echoes UDP on 500 and 4500 on loopback, the IKE and NAT traversal ports. The
            // delay lets it bind before scanning, and port 5000 has no echo, so it must read as
            // closed.
            var reflectors = new[] { 500, 4500 }.Select(port => Process.Start("socat", $"UDP4-RECVFROM:{port},bind=127.0.0.1,fork PIPE")).ToList();
            try
            {
                await Task.Delay(300);
                var scanner = new UdpPortScanner();
                Assert.True(await scanner.AreIPSecPortsOpen());
                Assert.False(await scanner.IsUdpPortOpened(5000));
            }
            finally
            {
                reflectors.ForEach(r => r.Kill());
            }
        }

        internal static async Task Until(Func<bool> condition)
        {
            // Up to 100 checks 100 ms apart, about 10 seconds. The final assert checks once more.
            for (var i = 0; i < 100 && !condition(); i++)
                await Task.Delay(100);
            Assert.True(condition());
        }

        private class ResponseTarget : NSObject
        {
            public bool Called { get; private set; }

            /// <summary>
            /// The Export attribute registers the "done" selector, so the selector passed to
            /// CreateVpnProfile reaches Done.
            /// </summary>
            [Export("done")]
            public void Done() => Called = true;
        }

        /// <summary>
        /// ConfigureProfileAsync completes without saving anything, which leaves the manager with
        /// no profile.
        /// </summary>
        private class UnsavedConfigurator : IVpnConfigurator
        {
            public Task ConfigureProfileAsync(RegionConnectionSettings connectionSettings, Credentials credentials) => Task.CompletedTask;
        }
    }
}

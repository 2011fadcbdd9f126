/*
 * Tests UDP reachability by sending a fixed ASCII payload to an echo server on the given port. The
 * port counts as open only if the same bytes come back within two seconds. AreIPSecPortsOpen
 * applies this to ports 500 and 4500 in turn.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared.Core;

namespace Dalrotia.VPN.Shared.Mac
{
    public class UdpPortScanner : IUdpPortScanner
    {
        private static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(2);

        private const int IPSecPort500 = 500;
        private const int IPSecPort4500 = 4500;

        private const string UdpEchoServerUrl = "udp-reflector.tunnel-gateway.example";

        public async Task<bool> IsUdpPortOpened(int port)
        {
            try
            {
                var magicNumber = Encoding.ASCII.GetBytes("4acd275cd5e99aaacf14672d171f744993be8ac7");
                using (var udpClient = new UdpClient())
                {
                    udpClient.Connect(UdpEchoServerUrl, port);
                    await udpClient.SendAsync(magicNumber, magicNumber.Length);
                    var receiveResult = await udpClient.ReceiveAsync().TimeoutAfter(ReceiveTimeout);
                    // A reply counts only when it is byte-for-byte equal to the payload; any other
                    // datagram means closed.
                    return receiveResult.Buffer != null && receiveResult.Buffer.SequenceEqual(magicNumber);
                }
            }
            catch (Exception)
            {
                // Any exception from resolving the host, sending or receiving is reported as a
                // closed port instead of being propagated.
                return false;
            }
        }

        public async Task<bool> AreIPSecPortsOpen()
        {
            // Port 4500 is probed only after 500 passes, so a false result does not say which port
            // failed.
            var arePortsOpen = await IsUdpPortOpened(IPSecPort500);
            if (arePortsOpen)
            {
                arePortsOpen = await IsUdpPortOpened(IPSecPort4500);
            }

            return arePortsOpen;
        }
    }
}

/*
 * Pings a host once with a one-second timeout and returns the round trip in milliseconds, or -1
 * for any reply status other than Success, such as a timeout.
 */
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Dalrotia.Utilities.Pcl;

namespace Dalrotia.Utilities.Mac
{
    public class PingWrapper : IPing
    {
        public async Task<long> Send(string host)
        {
            using (var ping = new Ping())
            {
                var reply = await ping.SendPingAsync(host, 1000);
                return reply.Status == IPStatus.Success ? reply.RoundtripTime : -1;
            }
        }
    }
}

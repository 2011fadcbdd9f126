/*
 * Declares interfaces for the platform UUID, the client and tracking ids, and a check of whether
 * the IPSec ports are open.
 */
using System.Threading.Tasks;

namespace Dalrotia.Utilities.Pcl
{
    public interface IOsInfo
    {
        string PlatformUUID { get; }
    }
}

namespace Dalrotia.VPN.Core
{
    public interface IApplicationIds
    {
        string ClientId { get; }

        string TrackingId { get; }
    }

    public interface IUdpPortScanner
    {
        Task<bool> AreIPSecPortsOpen();
    }
}

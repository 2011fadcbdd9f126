using System;
using System.Threading.Tasks;

namespace Dalrotia.VPN.Shared.Core
{
    public enum VpnStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public enum ProfileAuthorizationStatus
    {
        Missing,
        Unauthorized,
        Authorized
    }

    public class RegionConnectionSettings
    {
        public string Host { get; set; }
    }

    public class Credentials
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// Starts and stops a VPN connection and reports its status.
    /// </summary>
    public interface IVpnConnector
    {
        VpnStatus Status { get; }

        event EventHandler<EventArgs> StatusChanged;

        Task StartConnectAsync(RegionConnectionSettings connectionSettings, Credentials credentials);

        Task StartDisconnectAsync();
    }

    /// <summary>
    /// Writes the system VPN profile a connection uses.
    /// </summary>
    public interface IVpnConfigurator
    {
        Task ConfigureProfileAsync(RegionConnectionSettings connectionSettings, Credentials credentials);
    }
}

/*
 * Exposes one VPN connector to the page, with connect, disconnect and status calls routed by name.
 * The controller keeps no status of its own: each status it sends is built fresh from the
 * connector. Connect reads the client id and access token from DiContainer at call time, so both
 * must be registered before the page connects.
 */
using System;
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Dalrotia.VPN.Shared.Core;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.Core
{
    public interface IVpnController
    {
        event EventHandler<EventArgs<JObject>> StatusChanged;

        JObject GetStatus();

        void NotifyUiVisibility(bool visible);
    }

    /// <summary>
    /// The page's VPN routes over one connector.
    /// </summary>
    public class VpnController : IVpnController
    {
        private readonly IVpnConnector vpn;

        public VpnController(IVpnConnector vpn)
        {
            this.vpn = vpn;
            // The connector's event carries no data, so the status is read again here before it is
            // re-raised.
            vpn.StatusChanged += (s, e) => StatusChanged?.Invoke(this, new EventArgs<JObject>(GetStatus()));
        }

        [Routing("status")]
        public event EventHandler<EventArgs<JObject>> StatusChanged;

        [Routing("status")]
        public JObject GetStatus()
        {
            // The enum's name becomes the value, e.g. VpnStatus.Connecting gives
            // {"status":"Connecting"}.
            return new JObject { ["status"] = vpn.Status.ToString() };
        }

        /// <summary>
        /// A page that becomes visible is sent the current status.
        /// </summary>
        public void NotifyUiVisibility(bool visible)
        {
            if (visible)
                StatusChanged?.Invoke(this, new EventArgs<JObject>(GetStatus()));
        }

        /// <summary>
        /// Connects to {"host": …} as this device, with the current access token.
        /// </summary>
        [Routing("connect")]
        public Task Connect(JObject parameters)
        {
            // If IApplicationIds or IOAuth is unregistered, Resolve returns null and reading its
            // property throws.
            var credentials = new Credentials
            {
                UserName = DiContainer.Resolve<IApplicationIds>().ClientId,
                Password = DiContainer.Resolve<IOAuth>().AccessToken
            };
            return vpn.StartConnectAsync(new RegionConnectionSettings { Host = (string)parameters["host"] }, credentials);
        }

        [Routing("disconnect")]
        public Task Disconnect()
        {
            return vpn.StartDisconnectAsync();
        }
    }

    /// <summary>
    /// A line-based TCP connection.
    /// </summary>
    public interface ISocket
    {
        event EventHandler<EventArgs<string>> LineReceived;

        Task Connect(string host, int port);

        Task Send(string line);

        void Close();
    }
}

/*
 * Drives the VPN connection. It configures the profile through the injected configurator, starts
 * the tunnel, and mirrors the system connection status into Status, raising StatusChanged when
 * that status changes. The status notification is observed from construction on, and preferences
 * are loaded once in the background so the shared manager's connection reflects the saved profile.
 */
using System;
using System.Threading.Tasks;

using Dalrotia.VPN.Shared.Core;

using Foundation;

using NetworkExtension;

using ObjCRuntime;

namespace Dalrotia.VPN.Shared.Mac
{
	public class VpnConnector : IVpnConnector
	{
        public VpnStatus Status { get; private set; } = VpnStatus.Disconnected;

        private readonly IVpnConfigurator configurator;
        private readonly object statusChangedLockObject = new object();

        public VpnConnector(IVpnConfigurator configurator)
        {
            this.configurator = configurator;

            NEVpnConnection.Notifications.ObserveStatusDidChange(OnVpnConnectionChange);
            // The load is started without waiting and its result is ignored.
            NEVpnManager.SharedManager.LoadFromPreferences(_ => { });
        }

        public event EventHandler<EventArgs> StatusChanged;

        public async Task StartConnectAsync(RegionConnectionSettings connectionSettings, Credentials credentials)
        {
            await configurator.ConfigureProfileAsync(connectionSettings, credentials);
            await StartConnectAsync();
        }

        public async Task StartConnectAsync(RegionConnectionSettings connectionSettings, string user, string password)
        {
            var credentials = new Credentials { UserName = user, Password = password };
            await configurator.ConfigureProfileAsync(connectionSettings, credentials);
            await StartConnectAsync();
        }
        
        private static async Task StartConnectAsync()
        {
            // If the first start fails, preferences are reloaded and saved again, and the start is
            // tried once more; a second failure throws with the NSError code.
            if (!NEVpnManager.SharedManager.Connection.StartVpnTunnel(out var error))
            {
                await NEVpnManager.SharedManager.LoadFromPreferencesAsync();
                await NEVpnManager.SharedManager.SaveToPreferencesAsync();

                if (!NEVpnManager.SharedManager.Connection.StartVpnTunnel(out error))
                {
                    throw new Exception($"Failed to start Vpn Tunnel. NSError: {error.Code}");
                }
            }
        }

        private void OnVpnConnectionChange(object sender, NSNotificationEventArgs eventArgs)
        {
            bool statusChanged = false;
            // The lock makes the compare-and-set of Status atomic across overlapping
            // notifications; the event is raised after the lock is released, so handlers run
            // without holding it.
            lock (statusChangedLockObject)
            {
                var newStatus = ToVpnStatus(NEVpnManager.SharedManager.Connection.Status);
                // Statuses with no mapping return null, which leaves Status unchanged and raises
                // no event.
                if (newStatus != null && Status != newStatus.Value)
                {
                    Status = newStatus.Value;
                    statusChanged = true;
                }
            }
            if (statusChanged)
            {
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        
        public Task StartDisconnectAsync()
        {
            // This only asks the system to stop; the move to Disconnected arrives later through
            // the status notification.
            NEVpnManager.SharedManager.Connection.StopVpnTunnel();

            return Task.CompletedTask;
        }

        private VpnStatus? ToVpnStatus(NEVpnStatus status)
        {
            switch (status)
            {
                case NEVpnStatus.Connected:
                    return VpnStatus.Connected;
                case NEVpnStatus.Disconnected:
                    return VpnStatus.Disconnected;
                case NEVpnStatus.Connecting:
                    return VpnStatus.Connecting;
                case NEVpnStatus.Disconnecting:
                    return VpnStatus.Disconnecting;
                // Invalid, the state of a connection with no usable configuration, is reported as
                // Disconnected.
                case NEVpnStatus.Invalid:
                    return VpnStatus.Disconnected;
                case NEVpnStatus.Reasserting:
                    return VpnStatus.Connected; // should be "Connecting", but Android doesnt support it, so for WFA it means Connected
                default:
                    return null;
            }
        }
    }
}

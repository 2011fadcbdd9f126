// Stand-in for Xamarin.Mac's NetworkExtension: the system VPN, with its preferences saved in
// memory and a tunnel that goes Connecting, then Connected, posting a status notification for each.
using System;
using System.Threading.Tasks;
using Foundation;

namespace NetworkExtension
{
    public enum NEVpnStatus : long { Invalid = 0, Disconnected = 1, Connecting = 2, Connected = 3, Reasserting = 4, Disconnecting = 5 }

    public enum NEVpnIkeAuthenticationMethod : long { None = 0, Certificate = 1, SharedSecret = 2 }

    public class NEVpnProtocol : NSObject
    {
        public string ServerAddress { get; set; }

        public string Username { get; set; }

        public NSData PasswordReference { get; set; }

        public bool DisconnectOnSleep { get; set; }
    }

    public class NEVpnProtocolIke2 : NEVpnProtocol
    {
        public string RemoteIdentifier { get; set; }

        public string LocalIdentifier { get; set; }

        public NEVpnIkeAuthenticationMethod AuthenticationMethod { get; set; }

        public NSData SharedSecretReference { get; set; }
    }

    public class NEVpnManager : NSObject
    {
        private (bool Enabled, NEVpnProtocol Protocol)? saved;

        public static NEVpnManager SharedManager { get; } = new NEVpnManager();

        public bool Enabled { get; set; }

        public NEVpnProtocol ProtocolConfiguration { get; set; }

        public NEVpnConnection Connection { get; } = new NEVpnConnection();

        internal bool HasEnabledConfiguration => saved?.Enabled == true && saved?.Protocol != null;

        public void LoadFromPreferences(Action<NSError> completionHandler)
        {
            Enabled = saved?.Enabled ?? false;
            ProtocolConfiguration = saved?.Protocol;
            // Runs the handler at once on the calling thread in this stub, unlike
            // NetworkExtension, which calls it asynchronously.
            completionHandler(null);
        }

        public Task LoadFromPreferencesAsync()
        {
            LoadFromPreferences(_ => { });
            return Task.CompletedTask;
        }

        public Task SaveToPreferencesAsync()
        {
            // Keeps the settings only in memory in this stub, unlike NetworkExtension, which
            // writes them to the system VPN preferences.
            saved = (Enabled, ProtocolConfiguration);
            return Task.CompletedTask;
        }

        public Task RemoveFromPreferencesAsync()
        {
            saved = null;
            return Task.CompletedTask;
        }
    }

    public class NEVpnConnection : NSObject
    {
        private static event EventHandler<NSNotificationEventArgs> StatusDidChange;

        public NEVpnStatus Status { get; private set; } = NEVpnStatus.Disconnected;

        public bool StartVpnTunnel(out NSError error)
        {
            error = NEVpnManager.SharedManager.HasEnabledConfiguration ? null : new NSError(1);
            if (error != null)
                return false;
            Post(NEVpnStatus.Connecting, NEVpnStatus.Connected);
            return true;
        }

        public void StopVpnTunnel()
        {
            if (Status != NEVpnStatus.Disconnected)
                Post(NEVpnStatus.Disconnecting, NEVpnStatus.Disconnected);
        }

        private void Post(NEVpnStatus first, NEVpnStatus then)
        {
            SetStatus(first);
            Task.Delay(300).ContinueWith(_ => SetStatus(then));
        }

        private void SetStatus(NEVpnStatus status)
        {
            Status = status;
            StatusDidChange?.Invoke(this, new NSNotificationEventArgs());
        }

        public static class Notifications
        {
            public static NSObject ObserveStatusDidChange(EventHandler<NSNotificationEventArgs> handler)
            {
                StatusDidChange += handler;
                // Disposing this object leaves the handler subscribed in this stub, unlike
                // Xamarin.Mac, whose returned token removes the observer.
                return new NSObject();
            }
        }
    }
}

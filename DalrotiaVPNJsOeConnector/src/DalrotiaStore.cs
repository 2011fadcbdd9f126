using Dalrotia.Messaging;

using Dalrotia.VPN.Core;
using static Dalrotia.VPN.Core.DiContainer;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Serilog;

using System;
using System.Threading.Tasks;

namespace Dalrotia.VPN.JsOeConnector
{
    /// <summary>
    /// DalrotiaStore to be used with GasProcessing
    /// </summary>
    [Export(typeof(IStore))]
    public class DalrotiaStore : IStore
    {
        private readonly AcpCommunicator acpCommunicator = new AcpCommunicator();
        private readonly SemaphoreLock purchaseLock = new SemaphoreLock();

        /// <summary>
        /// Purchase implementation for restricted access to Dalrotia Store.
        /// It is needed to update the user access token in the gas processing module
        /// </summary>
        /// <returns></returns>
        public async Task Purchase()
        {
            try
            {
                // Connecting and opening the store run under one lock so concurrent purchases
                // cannot start the listener twice or attach the handler twice.
                using (await purchaseLock.AquireLockAsync())
                {
                    if (!acpCommunicator.IsConnected)
                    {
                        Log.Debug("Connecting ACP Communicator...");
                        await acpCommunicator.StartListening();
                        // Attached only when a new connection is made, and detached first, so the
                        // handler is not stacked on repeated purchases or reconnects.
                        acpCommunicator.OAuthNotifications -= OAuthNotificationsHandler;
                        acpCommunicator.OAuthNotifications += OAuthNotificationsHandler;
                    }

                    await OpenDalrotiaStore();
                }
            }
            catch(Exception ex)
            {
                // All errors are logged and swallowed; callers never see the purchase fail.
                Log.Error($"Failed to initiate the purchase flow. {ex}");
            }
        }

        /// <summary>
        /// Occurs when new OAuth data is sent from Connect
        /// </summary>
        [Routing("newAccessToken")]
        public event EventHandler<Messaging.EventArgs<string>> NewAccessToken;

        private async Task OpenDalrotiaStore()
        {
            try
            {
                var deviceId = await DiContainer.Resolve<IOeApi>().GetDeviceId();
                // A device id of 0 is treated as a failed lookup and no store link is requested.
                if(deviceId == 0)
                {
                    Log.Error("Purchase: Failed to retrive deviceId.");
                    return;
                }

                var url = await RequestPurchaseUrl(deviceId);

                //Start web browser task if web viewer exists
                if(!string.IsNullOrEmpty(url))
                    DiContainer.Resolve<IWebViewer>()?.Show(url);
            }
            catch(Exception ex)
            {
                Log.Error($"Failed to generate purchase url. {ex}");
            }
        }

        private static async Task<string> RequestPurchaseUrl(long deviceId)
        {
            var link = await
                new ApiClient<JObject>(VpnSettings.OeApiUrl, "v2/payment-urls", "payment_urls")
                .Get($"v2/payment-urls?filter[device]={deviceId}&filter[app.service]=vpn&filter[scope]=app");

            var payload = JObject.Parse(link);
            try
            {
                // Only the first entry's url is used; any missing level makes the indexing throw
                // and yields an empty string.
                return (string)payload["data"][0]["attributes"]["url"];
            }
            catch(Exception)
            {
                Log.Error($"Invalid purchase link payload: {link}");
                return string.Empty;
            }
        }

        private void OAuthNotificationsHandler(object sender, Messaging.EventArgs<JObject> e)
        {
            // The received OAuth object is forwarded as a JSON string, the same form
            // ApplyTokenData accepts.
            NewAccessToken?.Invoke(null, new Messaging.EventArgs<string>(JsonConvert.SerializeObject(e.Value)));

            //Try to close Acp connection
            Task.Run(async () =>
            {
                // The listener is stopped on a background task under the purchase lock, so it
                // cannot overlap a purchase that is connecting or opening the store.
                using (await purchaseLock.AquireLockAsync())
                {
                    await acpCommunicator.StopListening();
                }
            });
        }
    }
}

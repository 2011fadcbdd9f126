/*
 * Handles usage tracking and status reporting. MixpanelTracker posts named events to the tracking
 * endpoint. Pinger runs a task on a timer, and its subclasses send either a periodic tracking ping
 * or a device request to the OE API. OeStatusReporter periodically posts the report built by
 * whichever IOeStatusProvider is registered at each tick. OeStatusProvider builds that report from
 * the VPN status, the last time the GUI was opened and the report interval.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dalrotia.VPN.Shared.Core;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.Core
{
    public interface IMixpanelTracker
    {
        Task Track(string eventName, Dictionary<string, string> properties);
    }

    public interface IOeStatusProvider
    {
        void UpdateLastGuiOpened(DateTime time);

        JObject GetReport();
    }

    public interface IOeStatusReporter : IDisposable
    {
        void Start(TimeSpan firstDelay, TimeSpan interval);
    }

    public static class Tracker
    {
        public static class Events
        {
            public const string GuiOpened = "GUI Opened";
            public const string UpdateFinished = "Update Finished";
            public const string Ping = "Ping";
        }
    }

    public static class OeReportSettings
    {
        /// <summary>
        /// The interval is read in seconds from settings, 3600 (one hour) by default. A non-numeric
        /// value makes double.Parse throw.
        /// </summary>
        public static TimeSpan OeStatusUpdateInterval => TimeSpan.FromSeconds(double.Parse(VpnSettings.Get("oe_status_update_interval", "3600")));
    }

    /// <summary>
    /// Sends events to the tracking endpoint ("tracking_url"), as this installation.
    /// </summary>
    public class MixpanelTracker : IMixpanelTracker
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly string trackingId;
        private readonly string token;
        private readonly string platformKey;

        public MixpanelTracker(string trackingId, string token, string platformKey)
        {
            this.trackingId = trackingId;
            this.token = token;
            this.platformKey = platformKey;
        }

        public async Task Track(string eventName, Dictionary<string, string> properties)
        {
            var eventProperties = JObject.FromObject(properties);
            // These are set after the caller's properties are copied, so these three replace any
            // caller properties of the same name.
            eventProperties["distinct_id"] = trackingId;
            eventProperties["token"] = token;
            eventProperties["platform"] = platformKey;
            var body = new JObject { ["event"] = eventName, ["properties"] = eventProperties };
            // The endpoint is read on every call, so a changed tracking_url applies to the next
            // event. A non-success status throws.
            var response = await client.PostAsync(VpnSettings.Get("tracking_url", "https://tracking.oe.example/track"), new StringContent(body.ToString())).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// Runs a background call every interval until disposed; failures are logged.
    /// </summary>
    public abstract class Pinger : IDisposable
    {
        private readonly Timer timer;

        protected Pinger(int intervalMs)
        {
            // The timer first fires one interval after construction, then every interval on the
            // thread pool, so a slow ping can overlap the next one. CatchAll logs failures of the
            // returned task.
            timer = new Timer(_ => Ping().CatchAll(), null, intervalMs, intervalMs);
        }

        protected abstract Task Ping();

        public void Dispose() => timer.Dispose();
    }

    public class MixpanelPinger : Pinger
    {
        public MixpanelPinger(int intervalMs) : base(intervalMs)
        {
        }

        /// <summary>
        /// With no tracker registered this returns a null task, which CatchAll accepts.
        /// </summary>
        protected override Task Ping() => DiContainer.Resolve<IMixpanelTracker>()?.Track(Tracker.Events.Ping, new Dictionary<string, string>());
    }

    /// <summary>
    /// Tells the backend this device is still in use.
    /// </summary>
    public class ConnectPinger : Pinger
    {
        public ConnectPinger(int intervalMs) : base(intervalMs)
        {
        }

        /// <summary>
        /// The response is discarded; the authenticated request itself is the ping. Each tick
        /// builds a new ApiClient, but all of them share its static HttpClient.
        /// </summary>
        protected override Task Ping() => new ApiClient<JObject>(VpnSettings.OeApiUrl, "v2/my-device", "connect_ping").Get("v2/my-device");
    }

    /// <summary>
    /// The state a status report is made of.
    /// </summary>
    public class OeStatusProvider : IOeStatusProvider
    {
        private readonly IVpnConnector vpn;
        private readonly TimeSpan interval;
        /// <summary>
        /// Stays null until the GUI is first reported as opened, and until then the report carries
        /// a JSON null.
        /// </summary>
        private DateTime? lastGuiOpened;

        public OeStatusProvider(IVpnConnector vpn, TimeSpan interval)
        {
            this.vpn = vpn;
            this.interval = interval;
        }

        public void UpdateLastGuiOpened(DateTime time) => lastGuiOpened = time;

        /// <summary>
        /// The interval is reported in seconds, e.g. 3600 for an hour.
        /// </summary>
        public JObject GetReport() => new JObject
        {
            ["vpn_status"] = vpn.Status.ToString(),
            ["last_gui_opened"] = lastGuiOpened,
            ["interval"] = interval.TotalSeconds
        };
    }

    /// <summary>
    /// Sends the status report to the OE API after the first delay, then every interval.
    /// </summary>
    public class OeStatusReporter : IOeStatusReporter
    {
        private Timer timer;

        public void Start(TimeSpan firstDelay, TimeSpan interval)
        {
            // The first report is sent after firstDelay, then one every interval.
            timer = new Timer(_ => Report().CatchAll(), null, firstDelay, interval);
        }

        private Task Report()
        {
            // The provider is resolved at each tick, so the one registered at that moment supplies
            // the report.
            var report = DiContainer.Resolve<IOeStatusProvider>().GetReport();
            return new ApiClient<JObject>(VpnSettings.OeApiUrl, "v2/status-reports", "status_report").Post("v2/status-reports", report.ToString());
        }

        /// <summary>
        /// Disposing before Start does nothing, because there is no timer yet.
        /// </summary>
        public void Dispose() => timer?.Dispose();
    }
}

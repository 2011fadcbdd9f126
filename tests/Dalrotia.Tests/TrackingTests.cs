/*
 * Checks the tracking and reporting timers against requests recorded by Backend. The pingers and
 * the reporter receive no tracker or provider through their constructors, so each test registers
 * those in DiContainer before creating them. Each timer test counts requests before starting,
 * waits for new ones, disposes the timers, and then checks that the counts stop growing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared.Mac;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalrotia.Tests
{
    public class TrackingTests
    {
        /// <summary>
        /// Matches the subject anywhere in the serialized request, so requests are counted by an id
        /// or user name they contain.
        /// </summary>
        private static int Count(string path, string subject) => Backend.Requests(path).Count(r => r.ToString().Contains(subject));

        [Fact]
        public async Task TrackedEventArrivesWithItsProperties()
        {
            Backend.Settings(("tracking_url", Backend.Url + "track"));
            await new MixpanelTracker("tracking-id", "token", "MacDesktop").Track(Tracker.Events.GuiOpened, new Dictionary<string, string> { ["Old Version"] = "1.0" });

            var body = JObject.Parse((string)Backend.Requests("/track").Last()["body"]);
            Assert.Equal(Tracker.Events.GuiOpened, (string)body["event"]);
            // Pairs each property name with the expected value in the same position.
            Assert.Equal(new[] { "1.0", "tracking-id", "token", "MacDesktop" }, new[] { "Old Version", "distinct_id", "token", "platform" }.Select(p => (string)body["properties"][p]));
        }

        [Fact]
        public async Task PingersSendEveryIntervalUntilDisposed()
        {
            Backend.Settings(("tracking_url", Backend.Url + "track"), ("oe_user", Backend.User("pinger")));
            Backend.LoadConnector();
            DiContainer.SetInstance<IMixpanelTracker>(new MixpanelTracker("pinging-id", "token", "MacDesktop"));
            // Baselines, since requests from earlier tests stay in the recorded lists.
            var pings = Count("/track", "pinging-id");
            var connects = Count("/v2/my-device", "pinger");

            // Both pingers run every 200 ms, and the wait ends once each has sent at least two
            // more requests.
            using (new MixpanelPinger(200))
            using (new ConnectPinger(200))
                await Backend.Until(() => Count("/track", "pinging-id") >= pings + 2 && Count("/v2/my-device", "pinger") >= connects + 2);

            // Lets any request started before disposal finish, then takes a snapshot and waits
            // three intervals; unchanged counts show both timers stopped.
            await Task.Delay(300);
            pings = Count("/track", "pinging-id");
            connects = Count("/v2/my-device", "pinger");
            await Task.Delay(600);
            Assert.Equal((pings, connects), (Count("/track", "pinging-id"), Count("/v2/my-device", "pinger")));
        }

        [Fact]
        public async Task ReporterSendsTheStatusAfterTheDelayAndRepeats()
        {
            Backend.Settings();
            var opened = new DateTime(2026, 12, 1, 8, 30, 0);
            // The provider is built on a connector that is never connected, which is why the
            // report says "Disconnected".
            var provider = new OeStatusProvider(new VpnConnector(new VpnConfigurator("TestRecord", "test label")), TimeSpan.FromMinutes(5));
            provider.UpdateLastGuiOpened(opened);
            DiContainer.SetInstance<IOeStatusProvider>(provider);
            var before = Backend.Requests("/v2/status-reports").Count;
            var started = DateTime.UtcNow;

            using (var reporter = new OeStatusReporter())
            {
                // First report after 500 ms, then every 200 ms; the check below allows 50 ms of
                // slack on the first delay.
                reporter.Start(TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(200));
                await Backend.Until(() => Backend.Requests("/v2/status-reports").Count >= before + 2);
            }

            var reports = Backend.Requests("/v2/status-reports").Skip(before).ToList();
            Assert.True((DateTime)reports[0]["time"] - started >= TimeSpan.FromMilliseconds(450));
            var report = JObject.Parse((string)reports[0]["body"]);
            Assert.Equal(("Disconnected", opened), ((string)report["vpn_status"], (DateTime)report["last_gui_opened"]));
            // Same stop check as the pingers: let in-flight work settle, then require no further
            // reports over 500 ms.
            await Task.Delay(300);
            var count = Backend.Requests("/v2/status-reports").Count;
            await Task.Delay(500);
            Assert.Equal(count, Backend.Requests("/v2/status-reports").Count);
        }

        [Fact]
        public async Task UnreachableBackendThrowsNothingOutOfTheTimers()
        {
            // Every endpoint points at local port 9, so no request from the timers reaches
            // Backend.
            Backend.Settings(("oe_api", "http://127.0.0.1:9/"), ("tracking_url", "http://127.0.0.1:9/track"));
            DiContainer.SetInstance<IMixpanelTracker>(new MixpanelTracker("id", "token", "MacDesktop"));
            DiContainer.SetInstance<IOeStatusProvider>(new OeStatusProvider(new VpnConnector(new VpnConfigurator("TestRecord", "test label")), TimeSpan.FromMinutes(5)));
            using (var reporter = new OeStatusReporter())
            using (new MixpanelPinger(50))
            using (new ConnectPinger(50))
            {
                // Zero start delay and 50 ms intervals fire many failing requests; the test passes
                // only if nothing escapes the timers or their disposal.
                reporter.Start(TimeSpan.Zero, TimeSpan.FromMilliseconds(50));
                await Task.Delay(500);
            }
        }
    }
}

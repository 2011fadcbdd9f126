/*
 * Runs the built app as a separate process against the stub backend and checks it end to end. Each
 * test first resets the stored settings through Backend.Settings. It then types tray and window
 * commands ("click", "resign", "activate") or page messages into the app. It asserts on the lines
 * the app prints and on the requests that the backend has logged. Two tests share
 * ConnectAndDisconnect to drive a VPN connection from the page and follow the tray icon.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalrotia.Stubs;
using Dalrotia.VPN.Shared.Mac;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalrotia.Tests
{
    public class AppTests
    {
        /// <summary>
        /// The backend's request log is kept across tests, so callers read this count before and
        /// after and compare the difference.
        /// </summary>
        private static int GuiOpened() => Backend.Requests("/track").Count(r => ((string)r["body"]).Contains("GUI Opened"));

        [Fact]
        public async Task StartShowsTheWindowUnderTheTrayAndTracksGuiOpened()
        {
            Backend.Settings();
            var tracked = GuiOpened();
            // With --hidden, the test waits for the tray icon and then one more second so that a
            // late window would have time to appear. It then expects no window and no new GUI
            // Opened event.
            using (var app = new AppHost("--hidden"))
            {
                await app.WaitFor("status item image Disconnected");
                await Task.Delay(1000);
                Assert.Equal((0, tracked), (app.Count("window shown"), GuiOpened()));
            }
            using (var app = new AppHost())
            {
                await app.WaitFor("window shown {X=1072,Y=318,Width=360,Height=560}");
                await app.WaitFor("page loaded /");
                // A normal start must send exactly one more GUI Opened event. The last /track body
                // must carry this machine's tracking id.
                await Backend.Until(() => GuiOpened() == tracked + 1);
                Assert.Contains(new MacVpnApplicationIds().TrackingId, (string)Backend.Requests("/track").Last()["body"]);
            }
        }

        [Fact]
        public async Task TrayAndFocusToggleTheWindowAndRecordTheGuiOpening()
        {
            var settings = Backend.Settings();
            using (var app = new AppHost())
            {
                await app.WaitFor("window shown");
                // Trace of the counts: start gives shown 1. Click gives closed 1. Click gives
                // shown 2. Resign gives closed 2. With closeOnResignActive off, the next click
                // gives shown 3, and the resign and activate that follow close nothing, so the
                // test expects (3, 2).
                app.Type("click");
                await app.WaitFor("window closed");
                app.Type("click");
                await Backend.Until(() => app.Count("window shown") == 2);
                app.Type("resign");
                await Backend.Until(() => app.Count("window closed") == 2);
                // The setting is changed while the app is already running, and the later resign
                // must follow the new value.
                settings.Set("closeOnResignActive", "false");
                app.Type("click");
                await Task.Delay(500);
                app.Type("resign");
                app.Type("activate");
                // The reply to status is awaited before counting, so the lines typed before it
                // have had time to take effect.
                await app.Call("status");
                Assert.Equal((3, 2), (app.Count("window shown"), app.Count("window closed")));
                // A status report must eventually carry last_gui_opened as a date. This check gets
                // 25 seconds instead of the default 10.
                await Backend.Until(() => Backend.Requests("/v2/status-reports").Any(r => JObject.Parse((string)r["body"])["last_gui_opened"].Type == JTokenType.Date), 25);
            }
        }

        [Fact]
        public async Task PageRoutesReachTheAppAndItsServices()
        {
            Backend.Settings(("oe_user", Backend.User("pageuser")));
            // HOME is the temporary folder that Backend.Initialize sets, so the launch agent is
            // created there. It must appear when autoStart is true and disappear when it is false.
            var launchAgent = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library/LaunchAgents/com.dalrotia.macvpn.plist");
            using (var app = new AppHost())
            {
                Assert.Contains("\"params\":\"en-US\"", await app.Call("uiLanguage"));
                Assert.Contains("\"trial\":false", await app.Call("features/get"));
                Assert.Contains("\"params\":\"False\"", await app.Call("isSandBoxed"));
                await app.Call("userSettings", new JObject { ["autoStart"] = true, ["theme"] = "dark" });
                Assert.True(File.Exists(launchAgent));
                Assert.Contains("\"theme\":\"dark\"", await app.Call("userSettings"));
                await app.Call("userSettings", new JObject { ["autoStart"] = false });
                Assert.False(File.Exists(launchAgent));
                await app.Call("settings", new JObject { ["eulaAccepted"] = true });
                Assert.Contains("\"eulaAccepted\":true", await app.Call("settings"));
                // Only the backend's http URL may open the browser. The file URL must not, so no
                // "browser opens file" line may appear.
                await app.Call("openUrlInDefaultBrowser", new JObject { ["url"] = "file:///etc/hostname" });
                await app.Call("openUrlInDefaultBrowser", new JObject { ["url"] = Backend.Url + "visited" });
                await app.WaitFor($"browser opens {Backend.Url}visited");
                Assert.Equal(0, app.Count("browser opens file"));
                Assert.Contains("\"params\":{\"127.0.0.1\":", await app.Call("regionsLatency", new JArray("127.0.0.1")));
                // The pageuser token counts as registered. A token made for a null subject does
                // not.
                Assert.Contains("\"params\":\"true\"", await app.Call("userRegistered"));
                await app.Call("accessToken", OeServer.Token(null));
                Assert.Contains("\"params\":\"false\"", await app.Call("userRegistered"));
                await app.Call("logout");
                await app.Call("accessToken", OeServer.Token("pageuser"));
                await app.Call("purchase");
                await app.WaitFor($"browser opens {Backend.Url}pay/");
                await app.Call("translatedStrings", new JObject { ["earlyBirdTitle"] = "Early" });
                // Raw postMessage lines with fixed ids are typed here. Hide must close the window,
                // and quit must print "terminated" and end the process within 10 seconds.
                app.Type("MacAppController.postMessage {\"id\":99,\"method\":\"hide\"}");
                await app.WaitFor("window closed");
                app.Type("MacAppController.postMessage {\"id\":100,\"method\":\"quit\"}");
                await app.WaitFor("terminated");
                Assert.True(app.HasExited(10));
            }
        }

        [Fact]
        public async Task OpenVpnConnectsFromThePageAndTheTrayFollows()
        {
            // The gateway runs beside the app and is killed in finally, even when the connection
            // steps fail.
            var gateway = await Backend.StartGateway(Backend.Settings(("oe_user", Backend.User("tray"))));
            try
            {
                using (var app = new AppHost())
                    await ConnectAndDisconnect(app);
            }
            finally
            {
                gateway.Kill(true);
            }
        }

        [Fact]
        public async Task SandboxedAppConnectsOverIpsecAndQuitsOnSigterm()
        {
            Backend.Settings(("oe_user", Backend.User("sandboxed")));
            using (var app = new AppHost(sandboxed: true))
            {
                Assert.Contains("\"params\":\"True\"", await app.Call("isSandBoxed"));
                // When sandboxed, regionsLatency must get no reply at all. The awaited status
                // round trip gives the app time to answer first, if it were going to.
                app.Type("MacAppController.postMessage {\"id\":99,\"method\":\"regionsLatency\",\"params\":[\"127.0.0.1\"]}");
                await app.Call("status");
                Assert.Equal(0, app.Count("\"method\":\"regionsLatency\""));
                await ConnectAndDisconnect(app);
                // SIGTERM is sent from outside through kill, and the app must shut down as it does
                // for quit.
                Process.Start("kill", $"-TERM {app.Id}").WaitForExit();
                await app.WaitFor("terminated");
                Assert.True(app.HasExited(10));
            }
        }

        private static async Task ConnectAndDisconnect(AppHost app)
        {
            await app.Call("connect", new JObject { ["host"] = "127.0.0.1" });
            // Connecting.1 is the first tray image while connecting. The page must also receive
            // each status change.
            await app.WaitFor("status item image Connecting.1");
            await app.WaitFor("\"status\":\"Connecting\"");
            await app.WaitFor("status item image Connected");
            await app.WaitFor("\"status\":\"Connected\"");
            await app.Call("disconnect");
            // The tray already showed Disconnected at start, so WaitFor would match that old line.
            // Instead the last tray image line printed must be Disconnected.
            await Backend.Until(() => app.Output.Split('\n').Last(l => l.StartsWith("status item image")) == "status item image Disconnected");
            await app.WaitFor("\"status\":\"Disconnected\"}})");
        }
    }
}

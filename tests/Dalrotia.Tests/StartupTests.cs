/*
 * Exercises the app's startup paths by launching app host processes with command-line flags, then
 * waiting for lines they report, calling page methods and counting reported lines. Files written
 * into the support folder or the preferences folder before a launch choose the path taken: a
 * launcher account file, an update status file, or an old preferences file. Each test starts by
 * calling Backend.Settings, and settings objects read back values the app stored. Request lists
 * recorded by Backend are counted before and after an action to show what was sent.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalrotia.AppHost.OSX;
using Dalrotia.Stubs;
using Dalrotia.VPN.Core;
using Newtonsoft.Json.Linq;
using StoreKit;
using Xunit;

namespace Dalrotia.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// Keep the trailing slash, because file names are appended by plain string concatenation
        /// rather than Path.Combine.
        /// </summary>
        private const string Support = "/Library/Application Support/Dalrotia/VPN/";

        /// <summary>
        /// Creates the parent folder first so WriteAllText does not fail when the support folder is
        /// absent, and replaces any existing file.
        /// </summary>
        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public async Task CloseAsksTheRunningAppToQuit()
        {
            Backend.Settings();
            using (var running = new AppHost("--hidden"))
            {
                await running.WaitFor("status item image");
                // Gives the hidden instance a moment after its status item appears before a second
                // process is launched against it.
                await Task.Delay(500);
                using var closer = new AppHost("--close");
                await closer.WaitFor("terminated");
                await running.WaitFor("terminated");
                Assert.True(running.HasExited(10) && closer.HasExited(10));
                // The closing instance must quit without building a status item of its own, so its
                // count of that line stays zero.
                Assert.Equal(0, closer.Count("status item image"));
            }
        }

        [Fact]
        public async Task LauncherTokenIsAppliedOnceAndABrokenOneIsSkipped()
        {
            Backend.Settings();
            // Unparsable account data must be skipped, so the page still reports that no user is
            // registered.
            Write(Support + "account.json", "{broken");
            using (var app = new AppHost())
                Assert.Contains("\"params\":\"false\"", await app.Call("userRegistered"));
            // A valid token placed under the "oauth" key registers the user on the next launch.
            Write(Support + "account.json", new JObject { ["oauth"] = JObject.Parse(Backend.User("launched")) }.ToString());
            using (var app = new AppHost())
                Assert.Contains("\"params\":\"true\"", await app.Call("userRegistered"));
            // The account file is deleted once applied, which is what keeps the token from being
            // applied again.
            Assert.False(File.Exists(Support + "account.json"));
        }

        [Fact]
        public async Task UpdateIsTrackedAndQuitsWhenTheGuiWasNotRunning()
        {
            Backend.Settings();
            // With gui_running true the app shows its window and reports an "Update Finished"
            // event carrying the new and old versions.
            Write(Support + "update_status.json", "{\"previous_version\":\"0.9\",\"gui_running\":true}");
            using (var app = new AppHost())
            {
                await app.WaitFor("window shown");
                // Picks the last tracking request whose body names the update event, since other
                // tracking requests may also be recorded.
                var update = JObject.Parse((string)Backend.Requests("/track").Last(r => ((string)r["body"]).Contains("Update Finished"))["body"]);
                Assert.Equal(("1.0.0", "0.9"), ((string)update["properties"]["New Version"], (string)update["properties"]["Old Version"]));
                Assert.False(File.Exists(Support + "update_status.json"));
            }
            // With gui_running false the app quits without showing a window; the status file is
            // removed in both cases.
            Write(Support + "update_status.json", "{\"previous_version\":\"0.9\",\"gui_running\":false}");
            using (var app = new AppHost())
            {
                await app.WaitFor("terminated");
                Assert.Equal(0, app.Count("window shown"));
                Assert.False(File.Exists(Support + "update_status.json"));
            }
        }

        [Fact]
        public async Task OldSettingsAreMigratedOnceAndAHiddenStartThenQuits()
        {
            var settings = Backend.Settings();
            // An old-style preferences file under HOME supplies a value for the first hidden start
            // to migrate, after which that start quits.
            Write(Path.Combine(System.Environment.GetEnvironmentVariable("HOME"), "Library/Preferences/com.dalrotia.PhantomVPN.ini"), "[General]\ncloseOnResignActive=false\n");
            using (var app = new AppHost("--hidden"))
                await app.WaitFor("terminated");
            Assert.Equal("false", new VPN.Shared.Mac.Settings().Get("closeOnResignActive", null));
            // A second hidden start finds nothing left to migrate and keeps running.
            using (var app = new AppHost("--hidden"))
            {
                await app.WaitFor("status item image");
                // Leaves time for a quit that would follow the status item, so a zero count means
                // the app stayed up.
                await Task.Delay(500);
                Assert.Equal(0, app.Count("terminated"));
            }
        }

        [Theory]
        [InlineData("", true, "True")]
        [InlineData("", false, "False")]
        [InlineData("0.9", true, "False")]
        public async Task SandboxedStartSetsTheEarlyBirdFlagOnceAndNotifies(string productVersion, bool usedBefore, string earlyBird)
        {
            // Cases: no product version with earlier user settings gives True, no product version
            // without them gives False, and product version "0.9" gives False even with them.
            var settings = Backend.Settings(("product_version", productVersion), ("early_bird", ""), ("userSettings", usedBefore ? "{}" : ""), ("settings", "{}"));
            using (var app = new AppHost(sandboxed: true))
            {
                // The stored flag is "True" or "False", while the page receives a lowercase JSON
                // boolean.
                Assert.Contains($"\"trial\":{earlyBird.ToLower()}", await app.Call("features/get"));
                Assert.Contains("\"showEula\":true", await app.Call("settings"));
                await app.Call("translatedStrings", new JObject { ["earlyBirdTitle"] = "Early", ["earlyBirdText"] = "Trial" });
                await Task.Delay(500);
                // Only the True case shows a notification, built from the translated title and
                // text as "Early: Trial".
                Assert.Equal(earlyBird == "True" ? 1 : 0, app.Count("notification Early: Trial"));
            }
            Assert.Equal(earlyBird, settings.Get("early_bird", null));
        }

        [Fact]
        public async Task TokenHandedOverByAnotherProcessReachesThePage()
        {
            var settings = Backend.Settings();
            using (var app = new AppHost())
            {
                Assert.Contains("\"params\":\"false\"", await app.Call("userRegistered"));
                settings.Set("OAuth", Backend.User("handedover"));
                // The token is written straight into settings rather than sent through the page,
                // so the test waits for an unrequested message with a null id.
                await app.WaitFor("\"id\":null,\"method\":\"userRegistered\",\"params\":\"true\"");
            }
        }

        [Fact]
        public async Task StorePurchaseStaysUnpaidAndOnlyAPendingTransactionIsSent()
        {
            var settings = Backend.Settings(("pending_transaction", ""));
            var store = new InAppPurchase();
            // Baseline count, because earlier tests may already have sent store transactions.
            var sent = Backend.Requests("/v2/store-transactions").Count;
            await store.Purchase();
            await store.RetryCreatingOeTransaction();
            // A purchase with nothing approved, and a retry with no pending transaction, must send
            // nothing.
            Assert.Equal(sent, Backend.Requests("/v2/store-transactions").Count);

            SKPaymentQueue.DefaultQueue.Approve("com.dalrotia.macvpn.subscription", "transaction-1");
            await store.Purchase();
            // Once the queue approves a transaction, the purchase sends its id and clears the
            // pending transaction setting.
            Assert.Contains("transaction-1", (string)Backend.Requests("/v2/store-transactions").Last()["body"]);
            Assert.Equal("", settings.Get("pending_transaction", null));
        }
    }
}

/*
 * Connects the web page to the app and provides helpers the page uses. ScriptingObject receives
 * each JSON message the page posts and offers it first to the view controller's Router, then to
 * the view controller itself. It sends replies back by evaluating a script call. TranslatedStrings
 * looks up the page's strings, and Notifications uses them for a system notification.
 * RegionsLatency answers the "regionsLatency" route with ping times.
 */
using System;
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Dalrotia.Utilities.Pcl;
using Dalrotia.VPN.Core;
using Foundation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Dalrotia.AppHost.OSX
{
    /// <summary>
    /// The page's "MacAppController": takes its JSON messages and sends replies and events back
    /// as one script call each.
    /// </summary>
    public class ScriptingObject : NSObject, IMessageSender
    {
        public ViewController ViewController { get; set; }

        /// <summary>
        /// Exported under the Objective-C selector postMessage:, so the page's script bridge can
        /// call it with the message text.
        /// </summary>
        [Export("postMessage:")]
        public void PostMessage(string json)
        {
            // Nothing awaits the handling, so CatchAll is what logs a malformed message or a
            // failing route.
            Handle(JsonConvert.DeserializeObject<Message>(json)).CatchAll();
        }

        private async Task Handle(Message message)
        {
            if (!await ViewController.Router.Handle(message))
                ViewController.HandleMessage(message);
        }

        public void SendMessage(Message message)
        {
            var json = JsonConvert.SerializeObject(message, Formatting.None);
            // AppKit views must be used on the main thread. Compact JSON is itself a JavaScript
            // literal, so it goes into receiveMessage unchanged.
            InvokeOnMainThread(() => ViewController.WebView.StringByEvaluatingJavaScriptFromString($"receiveMessage({json})"));
        }
    }

    public class TranslatedStrings
    {
        private readonly JObject strings;

        public TranslatedStrings(JObject strings)
        {
            this.strings = strings;
        }

        /// <summary>
        /// A missing key yields the key itself, e.g. an absent "earlyBirdTitle" is shown as
        /// "earlyBirdTitle".
        /// </summary>
        public string Get(string key) => (string)strings[key] ?? key;
    }

    public class UserNotificationCenter : IUserNotificationCenter
    {
        public void Show(string title, string text)
        {
            NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(new NSUserNotification { Title = title, InformativeText = text });
        }
    }

    /// <summary>
    /// Tells an early-bird user, in the page's language, that the trial is theirs.
    /// </summary>
    public class Notifications
    {
        public void StartEarlyBirdNotificationTask()
        {
            Task.Run(() =>
            {
                // bool.Parse accepts only true or false, in any case. Any other stored value
                // throws, and CatchAll logs it.
                if (!bool.Parse(DiContainer.Resolve<ISettings>().Get("early_bird", "false")))
                    return;
                var strings = DiContainer.Resolve<TranslatedStrings>();
                DiContainer.Resolve<IUserNotificationCenter>().Show(strings.Get("earlyBirdTitle"), strings.Get("earlyBirdText"));
            }).CatchAll();
        }
    }

    /// <summary>
    /// Round trips to the regions' hosts.
    /// </summary>
    public class RegionsLatency
    {
        [Routing("regionsLatency")]
        public async Task<JObject> GetLatencies(JArray hosts)
        {
            var latencies = new JObject();
            // Hosts are pinged one after another, so the reply takes the sum of their times. A
            // repeated host keeps its last result.
            foreach (var host in hosts)
                latencies[(string)host] = await DiContainer.Resolve<IPing>().Send((string)host);
            return latencies;
        }
    }
}

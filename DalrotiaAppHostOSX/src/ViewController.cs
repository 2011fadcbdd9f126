/*
 * Exposes the VPN app's services to a bundled web page. The constructor reads settings, product
 * settings and application ids from DiContainer, so those must be registered before the storyboard
 * builds this controller. ViewDidLoad wraps a ScriptingObject in a Router, adds the routed members
 * of several services and of this class, and loads App/index.html from the bundle. This class's
 * routes serve the UI language, feature flags, JSON settings, opening web links and translated
 * strings. HandleMessage handles the "hide" and "quit" messages.
 */
using System;
using Foundation;
using AppKit;
using CoreFoundation;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared;
using Dalrotia.VPN.Shared.Core;
using Dalrotia.VPN.Shared.Mac;
using Serilog;
using Dalrotia.Messaging;
using Dalrotia.VPN.Shared.OSX;
using Newtonsoft.Json.Linq;

namespace Dalrotia.AppHost.OSX
{
    /// <summary>
    /// Hosts the web UI in a WebView and exposes the services to its JavaScript through a message
    /// router.
    /// </summary>
    [Register("ViewController")]
    public class ViewController : NSViewController
	{
	    private readonly IProductSettings productSettings;
	    private readonly ISettings settings;
	    private readonly IApplicationIds applicationIds;
	    private readonly Notifications notifications;
	    private readonly RateMe rateMe;
	    private readonly FastFeedback fastFeedback;

	    [Outlet] internal WebKit.WebView WebView { get; set; }
        public Messaging.Router Router { get; set; }

        private ScriptingObject scriptingObject;
        private TranslatedStrings translatedStrings;


        /// <summary>
        /// Services are resolved once here into readonly fields; later registrations under the same
        /// types are not seen by this instance.
        /// </summary>
        public ViewController(IntPtr handle) : base(handle)
        {
            var userDefaults = NSUserDefaults.StandardUserDefaults;
            // Enables the WebKit inspector for this app's web views.
            userDefaults.SetBool(true, "WebKitDeveloperExtras");
            userDefaults.Synchronize();

	        settings = DiContainer.Resolve<ISettings>();
	        productSettings = DiContainer.Resolve<IProductSettings>();
	        applicationIds = DiContainer.Resolve<IApplicationIds>();

	        notifications = new Notifications();

	        // The lambda resolves IFeatures each time it runs, not now, so IFeatures only has to
	        // be registered by the time FastFeedback asks for the flag.
	        fastFeedback = new FastFeedback(() => DiContainer.Resolve<IFeatures>().IsActive("fast_feedback"));
	        // Registering FastFeedback lets other code resolve the same instance that is routed to
	        // the page below.
	        DiContainer.SetInstance(fastFeedback);

	        rateMe = new RateMe();
        }

	    public override void ViewDidLoad()
	    {
	        base.ViewDidLoad();
            scriptingObject = new ScriptingObject() { ViewController = this };

            DiContainer.SetInstance<IUserNotificationCenter>(new UserNotificationCenter());

            scriptingObject.ViewController = this;
            Router = new Messaging.Router(scriptingObject);
            // Each ReflectionService exposes the [Routing] members of its object; this class is
            // added last so its own routes are included.
            Router.AddAllRoutes(new ReflectionService(DiContainer.Resolve<IOAuth>()));
            Router.AddAllRoutes(new ReflectionService(DiContainer.Resolve<IStore>()));
            Router.AddAllRoutes(new ReflectionService(DiContainer.Resolve<IVpnController>()));
            Router.AddAllRoutes(new ReflectionService(notifications));
            Router.AddAllRoutes(new ReflectionService(rateMe));
            Router.AddAllRoutes(new ReflectionService(DiContainer.Resolve<ConnectPinger>()));
            Router.AddAllRoutes(new ReflectionService(fastFeedback));
            
            // Region latency routes exist only outside the sandbox, where a ping implementation is
            // registered.
            if (DiContainer.Resolve<IDevice>()?.IsSandboxed() == false)
            {
                Router.AddAllRoutes(new ReflectionService(new RegionsLatency()));
            }

            Router.AddAllRoutes(new ReflectionService(this));

            // Only the exact value "1" keeps the default context menu and the drawn background,
            // for inspecting the page.
            var enableGuiDebugging = settings.Get("enableGuiDebugging", "") == "1";

            if (!enableGuiDebugging)
            {
                //disable right click menu
                WebView.UIGetContextMenuItems = (sender, forElements, defaultItems) =>
                {
                    // Returning no items leaves the page without a right-click menu.
                    return null;
                };
                // With no background drawn, the web page sits on a transparent view.
                WebView.DrawsBackground = false;
            }
            
            // The page reaches native code through the "MacAppController" script object.
            WebView.WindowScriptObject.SetValueForKey(scriptingObject, new NSString("MacAppController"));

            string indexUrl = new Uri(System.IO.Path.Combine(NSBundle.MainBundle.ResourcePath, "App/index.html")).AbsoluteUri;
            var request = new NSUrlRequest(new NSUrl(indexUrl));
            WebView.MainFrame.LoadRequest(request);
        }
        
        [Routing("uiLanguage")]
	    public string UiLanguage
	    {
	        // Falls back to "en-US" when product settings or the language is null.
	        get => productSettings?.ProductLanguage ?? "en-US";
	    }

        [Routing("features/get")]
        public JObject Features()
        {
            // Two flags are fixed to true; "trial" reflects the "early_bird" value ("True" or
            // "False") that the app delegate writes, with a missing value read as false.
            return new JObject()
            {
                ["disableTracking"] = true,
                ["enableCancelConnecting"] = true,
                ["trial"] = bool.Parse(settings.Get("early_bird", "false"))
            };
        }

        [Routing("isSandBoxed")]
        public string IsSandBoxed => DiContainer.Resolve<IDevice>().IsSandboxed().ToString();

        [Routing("userSettings")]
        public Newtonsoft.Json.Linq.JObject GuiUserSettings
        {
            get
            {
                // With nothing stored, the page gets an empty object.
                var value = settings.Get("userSettings", "{}");
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(value);
            }
            // An "autoStart" field also updates the login item, and the whole object is stored as
            // JSON.
            set
            {
                var userSettings = DiContainer.Resolve<UserSettings>();
                var autoStart = value.Property("autoStart");
                if (autoStart != null && userSettings != null)
                {
                    // Login-item state is updated before the JSON is saved, so both follow the
                    // same incoming object.
                    userSettings.StartAtLogin = (bool)autoStart.Value;
                }

                // The whole incoming object replaces what was stored; fields the page leaves out
                // are not kept.
                var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(value);
                settings.Set("userSettings", jsonString);
            }
        }

        [Routing("settings")]
        public JObject UISettings
        {
            get
            {
                // Same storage scheme as userSettings under the "settings" key, with no side
                // effects on write.
                var value = settings.Get("settings", "{}");
                return Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(value);
            }
            set
            {
                // Each write replaces the previous JSON in full.
                var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(value);
                settings.Set("settings", jsonString);
            }
            
        }

        [Routing("openUrlInDefaultBrowser")]
        public void OpenUrl(JObject parameter)
        {
            var url = parameter["url"].ToString();
            // An empty url does nothing and logs nothing.
            if (!string.IsNullOrEmpty(url))
            {
                // Only absolute http and https URLs are passed to the system opener; everything
                // else is logged and ignored.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    Log.Warning($"OpenUrl: ignoring non-web url {url}");
                    return;
                }
                // With shell execution the http or https URL goes to the system's default handler,
                // which opens the browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = url,
                    UseShellExecute = true
                });
                
                Log.Debug($"OpenUrl: {url}");
            }
        }

        public void HandleMessage(Message message)
	    {
	        // Methods other than "hide" and "quit" are ignored.
	        switch (message.Method)
	        {
	            case "hide":
                    // Only the window is closed; the app keeps running in the menu bar.
                    View.Window.Close();
	                break;
	            case "quit":
                    // Disconnect is started without waiting before the app terminates.
                    DiContainer.Resolve<IVpnConnector>()?.StartDisconnectAsync();
                    NSApplication.SharedApplication.Terminate(this);
	                break;
	        }
	    }

	    public override NSObject RepresentedObject
        {
            get
            {
                return base.RepresentedObject;
            }
            set
            {
                base.RepresentedObject = value;
            }
        }

        [Routing("translatedStrings")]
	    public void TranslatedStrings(JObject strings)
	    {
	        // Each call replaces the registered TranslatedStrings with a new one built from the
	        // page's strings.
	        translatedStrings = new TranslatedStrings(strings);
	        DiContainer.SetInstance(translatedStrings);

	        
	        // Early-bird notifications need the translated strings and run only in sandboxed
	        // builds.
	        if ( !DiContainer.Resolve<IDevice>().IsSandboxed() )
                return;

            notifications.StartEarlyBirdNotificationTask();
        }

	    void ReleaseDesignerOutlets()
	    {
	        // Releases the WebView outlet and clears the reference.
	        if (WebView != null)
	        {
	            WebView.Dispose();
	            WebView = null;
	        }
	    }
	}
}

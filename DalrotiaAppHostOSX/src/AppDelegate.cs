/*
 * Hosts a menu-bar VPN client: at launch it either asks a running copy to quit (with --close) or
 * builds every service into the shared container, picks IPsec or OpenVPN by whether the app is
 * sandboxed, and adds a status-bar button that toggles a popup window. VPN status events drive the
 * tray icon, which animates through three frames while connecting. Window focus changes record GUI
 * use and may hide the window. On quit it starts a disconnect and disposes the background services
 * and settings.
 */
using System;
using AppKit;
using Foundation;
using Dalrotia.VPN.Shared.Core;
using Dalrotia.VPN.Core;
using System.IO;
using Dalrotia.VPN.Shared;
using Dalrotia.VPN.Shared.Mac;
using Serilog;
using System.Net.Http;
using Dalrotia.VPN.Shared.OSX;
using System.Collections.Generic;
using Dalrotia.Messaging;
using CoreGraphics;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotia.AppHost.OSX
{
	/// <summary>
	/// Registered under this name so AppKit can create it as the application delegate.
	/// </summary>
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
	    private NSStoryboard storyboard;
        private NSWindowController controller;
	    private NSStatusItem statusItem;
        private NSView statusItemView;
        private Settings settings;
        private IApplicationIds applicationIds;
        private IVpnConnector vpn;
        private VpnController vpnController;
        private IInternetAvailabilityMonitor reachability;
	    private ProductSettings productSettings;
	    private OsxDevice osxDevice;
        private ISocket socket;
	    private IOeStatusReporter oeStatusReporter;
        private MixpanelPinger mixpanelPinger;
        private ConnectPinger connectPinger;

	    /// <summary>
	    /// Subscription to changes of the "OAuth" user default, kept so it can be disposed at
	    /// termination.
	    /// </summary>
	    private IDisposable observer;

        /// <summary>
        /// The task and its token source exist only while the connecting animation runs; both are
        /// null otherwise.
        /// </summary>
        private Task iconUpdaterTask;
	    private CancellationTokenSource iconUpdaterCancellationTokenSource;

	    public AppDelegate()
		{
		    storyboard = NSStoryboard.FromName("Main", null);
	    }

        /// <summary>
        /// Created on first access from the storyboard; the as-cast yields null if "MainWindow" is
        /// not a window controller.
        /// </summary>
        public NSWindowController Controller
        {
            get
            {
                if (controller == null)
                    controller = storyboard.InstantiateControllerWithIdentifier("MainWindow") as NSWindowController;

                return controller;
            }
        }

        /// <summary>
        /// Records when the GUI was last brought to the front; skipped if no status provider is
        /// registered.
        /// </summary>
        public override void DidBecomeActive(NSNotification notification)
        {
            var statusProvider = DiContainer.Resolve<IOeStatusProvider>();
            statusProvider?.UpdateLastGuiOpened(DateTime.Now);
        }

	    /// <summary>
	    /// Only the exact string "true", also the default, hides the window; any other stored value
	    /// keeps it open.
	    /// </summary>
	    public override void DidResignActive(NSNotification notification)
	    {
            //If closeOnResignActive is setting and is set to false then we should not close the GUI when it loses focus
            if (settings.Get("closeOnResignActive", "true") == "true")
                HideWindow();
        }

        public override void WillTerminate(NSNotification notification)
        {
            // Starts a disconnect without waiting for it, so shutdown is not held up by the VPN.
            TaskExtension.CatchAll(vpn?.StartDisconnectAsync());
            observer?.Dispose();
            var license = DiContainer.Resolve<License>();
            license?.Dispose();
            oeStatusReporter?.Dispose();
            mixpanelPinger?.Dispose();
            connectPinger?.Dispose();

            settings?.Dispose();

            // Cancels and waits for any running icon animation so its loop does not outlive the
            // app.
            StopIconUpdaterTask();
        }

	    /// <summary>
	    /// Runs once at startup; the order matters because later services resolve earlier ones from
	    /// the container.
	    /// </summary>
	    public override void AwakeFromNib()
	    {
	        // Helper mode: asks a running instance to quit through AppleScript, waits for that,
	        // then exits without setting anything up.
	        if (Environment.CommandLine.Contains("--close"))
	        {
	            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
	            {
	                FileName = "/usr/bin/osascript",
	                Arguments = "-e 'quit app \""+"Dalrotia Phantom VPN"+"\"'",
	                CreateNoWindow = true,
	                UseShellExecute = false,
	                RedirectStandardOutput = true,
	                RedirectStandardError = true,
	                RedirectStandardInput = true,
                    UserName = Environment.UserName
                });

	            process.WaitForExit();

	            NSApplication.SharedApplication.Terminate(this);
	        }
	        else
	        {
	            // Settings, product settings and device are registered first because nearly every
	            // later step reads them.
	            settings = new Settings();
	            DiContainer.SetInstance<ISettings>(settings);

	            productSettings = new ProductSettings();
	            DiContainer.SetInstance<IProductSettings>(productSettings);

	            osxDevice = new OsxDevice();
	            DiContainer.SetInstance<IDevice>(osxDevice);

                if (osxDevice.IsSandboxed())
		            AppSettings.CheckIfEulaShouldBeDisplayed(settings);

                // Must run before "product_version" is written below, since it reads the version
                // left by a previous run.
                CheckForEarlyBirdTrial();

                applicationIds = new MacVpnApplicationIds();
	            DiContainer.SetInstance(applicationIds);

                Logger.Initialize("AppHost.log");
                Log.Information($"Dalrotia Phantom VPN started. Version: {productSettings.ProductVersion}");

                settings.Set("product_version", productSettings.ProductVersion);

                DiContainer.SetInstance<UserSettings>(new UserSettings());
	            DiContainer.SetActivator<IWebViewer>(() => new WebViewer());
	            DiContainer.SetInstance<IUdpPortScanner>(new UdpPortScanner());
                
                // Only the exact value "1" selects the development tracking token; anything else
                // uses production.
                var trackingToken = settings.Get("devTrackingEnvironment", "") == "1" ? productSettings.MixpanelDevToken : productSettings.MixpanelProdToken;
                var platformSpecificApplicationKey = "MacDesktop";
                if (osxDevice.IsSandboxed())
                {
		            platformSpecificApplicationKey = "MacApp";
                }
                var mixpanelTracker = new MixpanelTracker(applicationIds.TrackingId, trackingToken, platformSpecificApplicationKey);
	            DiContainer.SetInstance<IMixpanelTracker>(mixpanelTracker);

	            // When old-format settings exist they are migrated; a --hidden launch then quits
	            // right after migration.
	            var qtSettingsMigrator = new QtSettingsMigrator();
	            if (qtSettingsMigrator.QtSettingsAvailable())
	            {
	                qtSettingsMigrator.MigrateSettings();
                    
                    if (Environment.CommandLine.Contains("--hidden"))
                    {
		                NSApplication.SharedApplication.Terminate(this);
                        return;
                    }
                }

                // Update reporting applies only outside the sandbox; it may terminate the app if
                // the GUI was not running before the update.
                if (!osxDevice.IsSandboxed())
                {
                    RefreshUpdateStatus();
                }
                
                // Sandboxed builds use the system IPsec configuration; the desktop build drives
                // OpenVPN over a socket and registers a ping helper.
                if (osxDevice.IsSandboxed())
                {
		            Log.Information("OSX App. Using IPSEC protocol.");
		            
                    var vpnConfigurator = new VpnConfigurator(
                        "DalrotiaPhantom", 
                        "com.dalrotia.macvpn sharedSecret");

                    DiContainer.SetInstance<IVpnConfigurator>(vpnConfigurator);
                    vpn = new VpnConnector(vpnConfigurator);
	            }
                else
                {
                    Log.Information("OSX Desktop. Using OpenVPN.");
		            socket = new SocketWrapper();
		            vpn = new OpenVpnManager(socket, new FileFactory());

                    DiContainer.SetActivator<Utilities.Pcl.IPing>(() => new Utilities.Mac.PingWrapper());
                }

	            // Whichever connector was chosen is registered so the status provider, controller
	            // and other services share the same instance.
	            DiContainer.SetInstance(vpn);
                
                reachability = new InternetAvailabilityMonitor();
	            DiContainer.SetInstance(reachability);

                // A fixed length of 24 is used for the status item; its button toggles the window.
                statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(24);
                statusItem.Button.Enabled = true;
                statusItem.Button.Activated += MenuButtonActivated;

                // An empty subview whose window frame is later used to place the popup under the
                // button.
                statusItemView = new NSView();
                statusItem.Button.AddSubview(statusItemView);

	            DiContainer.SetActivator<IWebSocket>(() => new WebSocketWrapper());
	            // The user-management library is loaded by file name from the app's base
	            // directory; the name can be overridden in settings.
	            string userManagement = settings.Get("UserManagement", "VPN.OeConnector.dll");

	            var userManagementAssembly = System.Reflection.Assembly.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, userManagement));
	            DiContainer.ExportedTypes exportedTypes = DiContainer.GetExportedTypes(userManagementAssembly);

	            DiContainer.Register<IOAuth>(exportedTypes);
	            DiContainer.Register<IUserManagement>(exportedTypes);

	            // The status provider wraps the connector, and the reporter started below begins
	            // after 15 seconds, then repeats at the configured interval.
	            DiContainer.SetInstance<IOeStatusProvider>(new OeStatusProvider(vpn, OeReportSettings.OeStatusUpdateInterval));
	            DiContainer.SetInstance<IOeApi>(new OeApi(VpnSettings.OeApiUrl));

	            oeStatusReporter = new OeStatusReporter();
	            DiContainer.SetInstance(oeStatusReporter);
	            oeStatusReporter.Start(TimeSpan.FromSeconds(15), OeReportSettings.OeStatusUpdateInterval);

	            vpnController = new VpnController(vpn);
	            DiContainer.SetInstance<IVpnController>(vpnController);

                // Subscribed before the initial icon is set so no status change between the two is
                // missed.
                vpnController.StatusChanged += StatusChangedHandler;

	            UpdateTrayIcon(vpnController.GetStatus()["status"].ToString());

                // The store comes from the loaded library outside the sandbox, and from in-app
                // purchase inside it, which also retries a pending transaction.
                if (!osxDevice.IsSandboxed())
                {
                    DiContainer.Register<IStore>(exportedTypes);
                }
				else
                {
                    var inAppPurchase = new InAppPurchase();
                    DiContainer.SetInstance<IStore>(inAppPurchase);
                    TaskExtension.CatchAll(inAppPurchase.RetryCreatingOeTransaction());
                }

                // Int32.Parse throws here if a stored interval is not a whole number within int
                // range.
                mixpanelPinger = new MixpanelPinger(Int32.Parse(settings.Get("mixpanel_ping_interval", "86400000")));
                DiContainer.SetInstance(mixpanelPinger);
                connectPinger = new ConnectPinger(Int32.Parse(settings.Get("connect_device_ping_interval", "86400000")));
                DiContainer.SetInstance(connectPinger);

                // Whenever the "OAuth" default changes, the token JSON is read back from settings
                // and handed to the OAuth service, if one is registered.
                observer = NSUserDefaults.StandardUserDefaults.AddObserver("OAuth", NSKeyValueObservingOptions.New, obj =>
                {
                    Log.Debug("Access token changed");
                    string jsonTokenString = settings.Get("OAuth", "");
                    DiContainer.Resolve<IOAuth>()?.ApplyTokenData(jsonTokenString);
                });
                
                // Runs after IOAuth is registered above, which the token import needs.
                if (!osxDevice.IsSandboxed())
                    CheckForAppliedLauncherToken();
		        
                InitGuiWindow();
                Log.Information($"Command line: {Environment.CommandLine}");

                // A --hidden launch keeps the window closed and sends no opened event.
                if (!Environment.CommandLine.Contains("--hidden"))
                {
                    mixpanelTracker.Track(Tracker.Events.GuiOpened, new Dictionary<string, string>()).CatchAll();
                    ShowWindow();
                }
	        }
	    }

	    /// <summary>
	    /// Imports tokens left in a shared account file: the "oauth" object is re-serialized to
	    /// JSON, applied, and the file deleted so it is used once; any error is logged and the file
	    /// stays.
	    /// </summary>
	    private void CheckForAppliedLauncherToken()
	    {
	        try
	        {
	            var file = "/Library/Application Support/Dalrotia/VPN/account.json";
	            if (!System.IO.File.Exists(file))
	                return;

	            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(System.IO.File.ReadAllText(file));

	            var oAuth = DiContainer.Resolve<IOAuth>();

	            var tokens = Newtonsoft.Json.JsonConvert.SerializeObject(json["oauth"]);

                oAuth?.ApplyTokenData(tokens);
	            System.IO.File.Delete(file);
            }
	        catch (Exception e)
	        {
	            Log.Error(e, "Failed to apply Launcher provided token.");
	        }
	    }

	    /// <summary>
	    /// Hides the title and lets content fill the whole frame so the window looks like a
	    /// popover.
	    /// </summary>
	    private void InitGuiWindow()
	    {
	        Controller.Window.TitleVisibility = NSWindowTitleVisibility.Hidden;
            Controller.Window.TitlebarAppearsTransparent = true;
            Controller.Window.StyleMask |= NSWindowStyle.FullSizeContentView;
	    }
        
	    /// <summary>
	    /// After an update, reports old and new versions to tracking, then clears the update
	    /// status.
	    /// </summary>
	    private void RefreshUpdateStatus()
	    {
	        //Check update success
	        var updaterStatus = new UpdateStatus(new FileFactory());

	        if (updaterStatus.HasUpdated())
	        {
	            Log.Information($"Updated successfully to version {productSettings?.ProductVersion}.");
	            try
	            {
	                var backgroundTask = Task.Factory.StartNew(() =>
	                {
	                    var mixpanelTracker = DiContainer.Resolve<IMixpanelTracker>();
	                    mixpanelTracker?.
	                        Track(Tracker.Events.UpdateFinished, new Dictionary<string, string>()
	                        {
	                            { "New Version", productSettings.ProductVersion},
	                            { "Old Version", updaterStatus.GetPreviousVersion()}
	                        }).Wait();
	                }, CancellationToken.None, TaskCreationOptions.None,
	                    TaskScheduler.FromCurrentSynchronizationContext());
	                backgroundTask.Wait();

	                // If the GUI had not been running before the update, the app quits instead of
	                // staying open.
	                if (updaterStatus.GuiWasNotRunning())
	                {
	                    Log.Debug(
	                        "Closing GUI after update because it was not running before.");
	                    updaterStatus.ClearStatus();
	                    NSApplication.SharedApplication.Terminate(this);
                        return;
	                }
	                else
	                    updaterStatus.ClearStatus();
	            }
	            catch (Exception e)
	            {
	                Log.Error(e, "Failed to refresh update status.");
	            }
	        }
	    }

	    /// <summary>
	    /// Positions the window under the status button before showing it, then tells the
	    /// controller the UI is visible.
	    /// </summary>
	    private void ShowWindow()
	    {
            CGRect position = CalculateWindowPosition();
            Controller.Window.SetFrame(position, true);
		    NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
            Controller.Window.MakeKeyAndOrderFront(this);

            vpnController.NotifyUiVisibility(true);
            Controller.ShowWindow(this);
        }

        /// <summary>
        /// Example: a button whose right edge is at 1000 and width is 24, with a 300-wide window,
        /// gives x = round(1000 - 12 - 150) = 838.
        /// </summary>
        private CGRect CalculateWindowPosition()
        {
            CGRect buttonFrame = statusItemView.Window.Frame;
            CGRect frame = Controller.Window.Frame;
            // x: center below the button
            frame.X = (float) Math.Round(buttonFrame.Right - (buttonFrame.Width/2) - (frame.Width/2));
            // y: display window with its top edge below the button
            frame.Y = buttonFrame.Top - frame.Height;

            // Only the first screen is checked; if the window would pass its right edge, it is
            // moved left by the overflow, e.g. right 1300 on a 1280-wide screen shifts X by 20.
            var screenFrame = NSScreen.Screens[0].Frame;
            if (frame.Right > screenFrame.Right)
            {
                frame.X = frame.X - (frame.Right - screenFrame.Right);
            }
            return frame;
        }

        /// <summary>
        /// The status button toggles the window: visible hides it, hidden shows it.
        /// </summary>
        private void MenuButtonActivated(object sender, EventArgs e)
        {
            if (Controller.Window.IsVisible)
            {
                HideWindow();
            }
            else
            {
                ShowWindow();
            }
        }

	    /// <summary>
	    /// Closes the window and tells the controller the UI is no longer visible, mirroring
	    /// ShowWindow.
	    /// </summary>
	    private void HideWindow()
	    {
            Controller.Close();
            vpnController.NotifyUiVisibility(false);
        }

	    /// <summary>
	    /// A null status leaves the icon unchanged; any status other than Connecting or Connected
	    /// shows the disconnected image.
	    /// </summary>
	    private void UpdateTrayIcon(string status)
	    {
	        if (status == null)
	            return;
	        if (status == VpnStatus.Connecting.ToString())
            {
                StartIconUpdaterTask();
            }
	        else
	        {
                StopIconUpdaterTask();
                statusItem.Button.Image = NSImage.ImageNamed(status == VpnStatus.Connected.ToString() ? "Connected" : "Disconnected");
            }
        }

        /// <summary>
        /// Stops any previous animation first so only one loop ever updates the icon.
        /// </summary>
        private void StartIconUpdaterTask()
        {
            StopIconUpdaterTask();
            iconUpdaterCancellationTokenSource = new CancellationTokenSource();
            var token = iconUpdaterCancellationTokenSource.Token;

            iconUpdaterTask = Task.Run(async () =>
            {
                token.ThrowIfCancellationRequested();
                int counter = 1;
                while (!token.IsCancellationRequested)
                {
                    // Cycles 1, 2, 3 dots: counter 1 gives 1, 2 gives 2, 3 gives 3, and 4 wraps
                    // back to 1.
                    int nrOfDotsInConnecting = counter % 3 == 0 ? 3 : counter % 3;
                    var iconName = $"Connecting.{nrOfDotsInConnecting}";

                    // The icon is set on the main thread; the token is checked again so a queued
                    // frame cannot overwrite the static icon set after stopping.
                    BeginInvokeOnMainThread(() => { if (!token.IsCancellationRequested) statusItem.Button.Image = NSImage.ImageNamed(iconName); });

                    // Each frame lasts 300 ms; cancellation ends the delay early by throwing.
                    await Task.Delay(300, token);
                    token.ThrowIfCancellationRequested();
                    counter++;
                }

            }, token);
	    }

        private void StopIconUpdaterTask()
        {
            // Nothing to stop when no animation was started.
            if (iconUpdaterCancellationTokenSource == null)
                return;

            iconUpdaterCancellationTokenSource?.Cancel();
            try
            {
                // Waits for the loop to finish before disposing the token source it uses.
                iconUpdaterTask.Wait();
            }
            catch (AggregateException)
            {
                // The loop ends by cancellation.
            }
            iconUpdaterCancellationTokenSource?.Dispose();
            iconUpdaterCancellationTokenSource = null;
        }

        /// <summary>
        /// Status events may arrive off the main thread, so the icon update is marshalled onto it;
        /// a missing "status" key gives null and no change.
        /// </summary>
        private void StatusChangedHandler(object sender, Messaging.EventArgs<Newtonsoft.Json.Linq.JObject> e)
	    {
	        var status = e.Value["status"]?.ToString();
	        InvokeOnMainThread(() => {
	            UpdateTrayIcon(status);
	        });
	    }

        /// <summary>
        /// Sets the early-bird flag once, only in the sandboxed app: true when no version was
        /// stored by a previous run yet the install is not fresh. A flag that is already set is
        /// never changed.
        /// </summary>
        private void CheckForEarlyBirdTrial()
        {
            if (!osxDevice.IsSandboxed())
                return;
            var earlyBirdString = settings.Get("early_bird", "");
            if (!string.IsNullOrEmpty(earlyBirdString))
            {
                Log.Debug($"Is early bird version: {earlyBirdString}");
                return;
            }
            var isFreshInstallation = AppSettings.IsFreshInstallation(settings);
            var isEarlyBird = string.IsNullOrEmpty(settings.Get("product_version", "")) && !isFreshInstallation;
            Log.Debug($"Setting early bird flag to: {isEarlyBird}");
            settings.Set("early_bird", isEarlyBird.ToString());
        }

	    void ReleaseDesignerOutlets ()
		{
		}
	}
}

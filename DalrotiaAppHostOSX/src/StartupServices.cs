using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared.Mac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using StoreKit;

namespace Dalrotia.AppHost.OSX
{
    public static class AppSettings
    {
        /// <summary>
        /// The page shows the EULA ("showEula" in its settings) until it has stored "eulaAccepted".
        /// </summary>
        public static void CheckIfEulaShouldBeDisplayed(ISettings settings)
        {
            var uiSettings = JObject.Parse(settings.Get("settings", "{}"));
            uiSettings["showEula"] = uiSettings["eulaAccepted"]?.Value<bool>() != true;
            settings.Set("settings", uiSettings.ToString(Formatting.None));
        }

        /// <summary>
        /// A fresh installation has neither a signed-in user nor the page's user settings.
        /// </summary>
        public static bool IsFreshInstallation(ISettings settings)
        {
            return string.IsNullOrEmpty(settings.Get("oe_user", "")) && string.IsNullOrEmpty(settings.Get("userSettings", ""));
        }
    }

    /// <summary>
    /// What the updater left: the version it replaced and whether the GUI was running.
    /// </summary>
    public class UpdateStatus
    {
        private const string StatusFile = "/Library/Application Support/Dalrotia/VPN/update_status.json";
        private readonly FileFactory fileFactory;

        public UpdateStatus(FileFactory fileFactory)
        {
            this.fileFactory = fileFactory;
        }

        private JObject Status => JObject.Parse(fileFactory.ReadAllText(StatusFile));

        public bool HasUpdated() => fileFactory.Exists(StatusFile);

        public string GetPreviousVersion() => (string)Status["previous_version"];

        public bool GuiWasNotRunning() => Status["gui_running"]?.Value<bool>() == false;

        public void ClearStatus() => fileFactory.Delete(StatusFile);
    }

    /// <summary>
    /// The previous version kept its settings as key=value lines in a Qt settings file.
    /// </summary>
    public class QtSettingsMigrator
    {
        private static readonly string QtSettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Preferences", "com.dalrotia.PhantomVPN.ini");

        public bool QtSettingsAvailable() => File.Exists(QtSettingsFile);

        /// <summary>
        /// Moves every setting into Settings, then removes the old file so it happens once.
        /// </summary>
        public void MigrateSettings()
        {
            var settings = DiContainer.Resolve<ISettings>();
            foreach (var line in File.ReadLines(QtSettingsFile).Where(l => l.Contains('=') && !l.StartsWith("[")))
            {
                var separator = line.IndexOf('=');
                settings.Set(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim());
            }
            File.Delete(QtSettingsFile);
            Log.Information("Migrated the previous version's settings.");
        }
    }

    /// <summary>
    /// The App Store purchase of sandboxed builds; a paid transaction is handed to the OE API,
    /// and kept as pending until that succeeds.
    /// </summary>
    public class InAppPurchase : IStore
    {
        private const string ProductId = "com.dalrotia.macvpn.subscription";

        public async Task Purchase()
        {
            var transaction = SKPaymentQueue.DefaultQueue.AddPayment(ProductId);
            if (transaction.TransactionState != SKPaymentTransactionState.Purchased)
            {
                Log.Information($"Purchase not completed: {transaction.TransactionState}");
                return;
            }
            DiContainer.Resolve<ISettings>().Set("pending_transaction", transaction.TransactionIdentifier);
            await RetryCreatingOeTransaction();
        }

        public async Task RetryCreatingOeTransaction()
        {
            var settings = DiContainer.Resolve<ISettings>();
            var pending = settings.Get("pending_transaction", "");
            if (string.IsNullOrEmpty(pending))
                return;
            await new ApiClient<JObject>(VpnSettings.OeApiUrl, "v2/store-transactions", "store_transactions")
                .Post("v2/store-transactions", new JObject { ["transaction_id"] = pending }.ToString());
            settings.Set("pending_transaction", "");
        }
    }
}

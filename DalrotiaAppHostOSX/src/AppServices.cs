/*
 * Supplies the app's product facts, its logging and its start-at-login switch on macOS.
 * ProductSettings reads values from the Info.plist in the application's base directory. Logger
 * sends all Serilog output from Debug up to one file in the user's Library/Logs folder.
 * UserSettings turns starting at login on or off by writing or deleting a launchd agent plist.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dalrotia.VPN.Core;
using Serilog;

namespace Dalrotia.AppHost.OSX
{
    /// <summary>
    /// Product facts from the bundle's Info.plist.
    /// </summary>
    public class ProductSettings : IProductSettings
    {
        /// <summary>
        /// The plist is loaded once, when the object is built, so a missing or malformed file makes
        /// construction throw.
        /// </summary>
        private readonly XDocument plist = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Info.plist"));

        public string ProductVersion => Value("CFBundleShortVersionString");

        /// <summary>
        /// The invariant culture has an empty name, so in that case the language falls back to
        /// en-US.
        /// </summary>
        public string ProductLanguage => string.IsNullOrEmpty(CultureInfo.CurrentUICulture.Name) ? "en-US" : CultureInfo.CurrentUICulture.Name;

        public string MixpanelDevToken => Value("MixpanelDevToken");

        public string MixpanelProdToken => Value("MixpanelProdToken");

        /// <summary>
        /// A plist dict pairs each key element with the element right after it, so the value is the
        /// text of the first sibling after the matching key. A key that isn't present makes First
        /// throw InvalidOperationException.
        /// </summary>
        private string Value(string key) => plist.Descendants("key").First(k => k.Value == key).ElementsAfterSelf().First().Value;
    }

    public static class Logger
    {
        public static void Initialize(string fileName)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "Dalrotia");
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.File(Path.Combine(folder, fileName)).CreateLogger();
        }
    }

    public class InternetAvailabilityMonitor : IInternetAvailabilityMonitor
    {
    }

    public class RateMe
    {
    }

    public class FastFeedback
    {
        private readonly Func<bool> isActive;

        public FastFeedback(Func<bool> isActive)
        {
            this.isActive = isActive;
        }
    }

    /// <summary>
    /// Starting at login is a launch agent in the user's library.
    /// </summary>
    public class UserSettings
    {
        private static readonly string LaunchAgent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents", "com.dalrotia.macvpn.plist");

        public bool StartAtLogin
        {
            // The file's presence alone is the setting, and its contents aren't checked.
            get => File.Exists(LaunchAgent);
            set
            {
                if (!value)
                {
                    // File.Delete doesn't throw for a file that doesn't exist, so turning the
                    // setting off twice does no harm.
                    File.Delete(LaunchAgent);
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(LaunchAgent));
                var arguments = new XElement("array", new XElement("string", Environment.ProcessPath), new XElement("string", "--hidden"));
                // When launchd loads the agent at login (RunAtLoad), it runs this same executable
                // with --hidden. Save replaces any earlier agent file.
                new XDocument(new XElement("plist", new XElement("dict",
                    new XElement("key", "Label"), new XElement("string", "com.dalrotia.macvpn"),
                    new XElement("key", "ProgramArguments"), arguments,
                    new XElement("key", "RunAtLoad"), new XElement("true")))).Save(LaunchAgent);
            }
        }
    }
}

/*
 * Keeps string settings in the user's standard NSUserDefaults; Get falls back to the given default
 * when the key holds no string, and Dispose writes pending changes out through Synchronize.
 */
using System;
using Dalrotia.VPN.Core;
using Foundation;

namespace Dalrotia.VPN.Shared.Mac
{
    /// <summary>
    /// Settings kept as strings in the user defaults.
    /// </summary>
    public class Settings : ISettings, IDisposable
    {
        private readonly NSUserDefaults userDefaults = NSUserDefaults.StandardUserDefaults;

        public string Get(string key, string defaultValue)
        {
            return userDefaults.StringForKey(key) ?? defaultValue;
        }

        public void Set(string key, string value)
        {
            userDefaults.SetString(value, key);
        }

        public void Dispose()
        {
            userDefaults.Synchronize();
        }
    }
}

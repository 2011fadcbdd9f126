/*
 * Declares the services the VPN core works with, such as settings, product facts, OAuth, the store
 * and the device, plus a few small helpers. VpnSettings reads backend addresses from the
 * registered ISettings, with built-in defaults. WebViewer opens URLs through the shell, and
 * SemaphoreLock gives an async lock that is released by disposal. JwtToken decides from a token's
 * payload whether a user is signed in.
 */
using System;
using System.Threading.Tasks;
using Dalrotia.Messaging;

namespace Dalrotia.VPN.Core
{
    public interface ISettings
    {
        string Get(string key, string defaultValue);

        void Set(string key, string value);
    }

    public interface IProductSettings
    {
        string ProductVersion { get; }

        string ProductLanguage { get; }

        string MixpanelDevToken { get; }

        string MixpanelProdToken { get; }
    }

    public interface IDevice
    {
        bool IsSandboxed();
    }

    /// <summary>
    /// The user's OAuth access token.
    /// </summary>
    public interface IOAuth
    {
        string AccessToken { get; }

        void ApplyTokenData(string tokenData);
    }

    public interface IUserManagement
    {
        Task OpenDashboard();
    }

    public interface IStore
    {
        /// <summary>
        /// The attribute is declared on the interface, so ReflectionService finds the route for any
        /// IStore implementation.
        /// </summary>
        [Routing("purchase")]
        Task Purchase();
    }

    public interface IWebViewer
    {
        void Show(string url);
    }

    public interface IOeApi
    {
        Task<long> GetDeviceId();
    }

    /// <summary>
    /// Opens a URL in the default browser.
    /// </summary>
    public class WebViewer : IWebViewer
    {
        public void Show(string url)
        {
            // UseShellExecute lets the operating system open the URL with its default handler
            // instead of starting it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = url,
                UseShellExecute = true
            });
        }
    }

    /// <summary>
    /// Backend addresses, from settings.
    /// </summary>
    public static class VpnSettings
    {
        public static string OeApiUrl => Get("oe_api", "https://api.oe.example/");

        public static string OeWebsocketUrl => Get("oe_websocket", "wss://acp.oe.example/");

        /// <summary>
        /// Falls back to the default when no ISettings is registered or when it returns null.
        /// </summary>
        public static string Get(string key, string defaultValue) => DiContainer.Resolve<ISettings>()?.Get(key, defaultValue) ?? defaultValue;
    }

    public class SemaphoreLock
    {
        /// <summary>
        /// Initial and maximum counts of 1 mean only one caller holds the lock at a time; the
        /// others wait asynchronously.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim semaphore = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Waits for the lock; disposing the result releases it.
        /// </summary>
        public async Task<IDisposable> AquireLockAsync()
        {
            await semaphore.WaitAsync().ConfigureAwait(false);
            return new Releaser(semaphore);
        }

        private class Releaser : IDisposable
        {
            private readonly System.Threading.SemaphoreSlim semaphore;

            public Releaser(System.Threading.SemaphoreSlim semaphore)
            {
                this.semaphore = semaphore;
            }

            public void Dispose() => semaphore.Release();
        }
    }

    public static class JwtToken
    {
        /// <summary>
        /// A token is anonymous unless it is a JWT whose payload names a subject ("sub").
        /// </summary>
        public static bool IsAnonymousToken(string token)
        {
            try
            {
                // The payload is the second dot-separated part, written in base64url. Swapping '-'
                // and '_' back to '+' and '/' turns it into standard base64.
                var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
                // Pads to a multiple of four, e.g. a length of 10 gets (4 - 2) % 4 = 2 '='
                // characters, while a length of 12 gets (4 - 0) % 4 = 0.
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var claims = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                return string.IsNullOrEmpty((string)claims["sub"]);
            }
            catch (Exception)
            {
                // A null token, a token without a dot, bad base64 and a non-JSON payload all count
                // as anonymous.
                return true;
            }
        }
    }
}

namespace Dalrotia.VPN.Core
{
    public interface IFeatures
    {
        bool IsActive(string feature);
    }

    public interface IInternetAvailabilityMonitor
    {
    }

    public interface IUserNotificationCenter
    {
        void Show(string title, string text);
    }

    public class License : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Dalrotia.Utilities.Pcl
{
    public interface IPing
    {
        /// <summary>
        /// The round trip in milliseconds, or -1 when the host does not answer.
        /// </summary>
        Task<long> Send(string host);
    }
}

using Dalrotia.Messaging;
using Dalrotia.VPN.Core;
using static Dalrotia.VPN.Core.DiContainer;
using System;
using System.Threading.Tasks;

namespace Dalrotia.VPN.JsOeConnector
{
    /// <summary>
    /// Class to access the OE Dashboard but with JWT eg. bypassing the boarding
    /// </summary>
    [Export(typeof(IUserManagement))]
    public class DashboardAccessor : IUserManagement
    {
        /// <summary>
        /// Current OAuth access token
        /// </summary>
        public string Token => string.Empty;

        /// <summary>
        /// Currently unused
        /// </summary>
        public event EventHandler<Messaging.EventArgs<string>> TokenChanged;

        /// <summary>
        /// Clears the token
        /// </summary>
        public void Clear()
        {
        }

        /// <summary>
        /// Opens the OE dashboard by passing it a valid JWT
        /// </summary>
        /// <returns></returns>
        public Task OpenDashboard()
        {
            // Reading AccessToken raises the token request first, so the freshest token is used in
            // the link.
            string token = DiContainer.Resolve<IOAuth>().AccessToken;
            if (!string.IsNullOrEmpty(token))
            {
                //Get the product language ("de-DE", "en-US", etc)
                string language = DiContainer.Resolve<IProductSettings>()?.ProductLanguage ?? "en";

                //Use just the language code without country code
                if (language.Length > 4) { language = language.Substring(0, 2); }

                //Generate the URL to the Oe Dashboard
                string url = VpnSettings.OeApiUrl.Replace("api.", "") + $"{language}/auth/login/jwt/{token}";

                //Open the url
                DiContainer.Resolve<IWebViewer>()?.Show(url);
            }

            // Completes at once; with an empty token nothing is opened and no error is reported.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Unused
        /// </summary>
        /// <returns></returns>
        public Task StartLogin()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Unused
        /// </summary>
        /// <returns></returns>
        public Task StartUpgrade()
        {
            return Task.FromResult(true);
        }
    }
}

using System;
using System.Threading.Tasks;
using Dalrotia.VPN.Core;
using static Dalrotia.VPN.Core.DiContainer;
using Dalrotia.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Serilog;

namespace Dalrotia.VPN.JsOeConnector
{
    /// <summary>
    /// Oe authenticator class.
    /// </summary>
    [Export(typeof(IOAuth))]
    public class Authenticator : IOAuth
    {
        private IApiClient<UserProfile> userProfile;
        private ISettings settings;
        private string token;

        /// <summary>
        /// Initializes a new instance of the <see cref="Authenticator"/> class.
        /// </summary>
        public Authenticator()
            : this(DiContainer.Resolve<ISettings>())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Authenticator"/> class.
        /// This is the main constructor. It needs the @settings as parameter for initializing the 'userProfile'.
        /// </summary>
        /// <param name="settings"></param>
        public Authenticator(ISettings settings)
        {
            // Kept before the token is read, because the stored-token lookup and the profile
            // client both read these settings.
            this.settings = settings;
            
            // Runs before the token is loaded so that auth data handed over under "OAuth" replaces
            // the stored "oe_user" entry first.
            CheckForConnectAuthData();
            token = GetStoredToken();
            // Every token change re-announces the registration state, so listeners see "true" or
            // "false" without polling.
            AccessTokenChanged += (s, e) =>
            {
                UserRegisteredChanged?.Invoke(this, new Messaging.EventArgs<string>(IsUserRegistered()));
            };

            // Nothing can be subscribed yet inside the constructor, so this invocation always
            // finds the event null.
            AccessTokenRequest?.Invoke(this, EventArgs.Empty);

            DiContainer.SetGetter("UserProfile", () =>
                {
                    // The profile client is built lazily on first request and then reused; the
                    // refresh handler is attached only once for the same reason.
                    if(userProfile == null)
                    {
                        userProfile = new JsonApiClient<UserProfile>(new ApiClient<JObject>(
                            settings.Get("oe_api", "https://api.oe.example/"),
                            "v2/me",
                            "UserProfile"))
                        {
                            //we don't want to try to get the user profile before having our token
                            InputDataValidator = () => { return !JwtToken.IsAnonymousToken(token); },
                        };

                        // Fire-and-forget: failures are swallowed by CatchAll so a failed profile
                        // load never breaks the getter.
                        RefreshUserProfile(token).CatchAll();
                        AccessTokenChanged += UserProfileRefreshHandler;
                    }
                    return userProfile;
                });
        }

        /// <summary>
        /// Gets the access token getter.
        /// </summary>
        public string AccessToken
        {
            // Each read raises AccessTokenRequest first, so a handler can push a fresher token
            // before the cached one is returned.
            get { return RetrieveToken(); }
        }

        public string AccessTokenHash
        {
            get { return AccessToken; }
        }

        /// <summary>
        /// Occurs when access token changed.
        /// </summary>
        public event EventHandler<Messaging.EventArgs<string>> AccessTokenChanged;

        /// <summary>
        /// Occurs when the userRegistered state changed.
        /// </summary>
        [Routing("userRegistered")]
        public event EventHandler<Messaging.EventArgs<string>> UserRegisteredChanged;

        /// <summary>
        /// Returns the lowercase strings "true" or "false"; the routed event payload uses the same
        /// form.
        /// </summary>
        [Routing("userRegistered")]
        private string IsUserRegistered()
        {
            return (!JwtToken.IsAnonymousToken(token)).ToString().ToLower();
        }

        /// <summary>
        /// Occurs when access token is requested.
        /// </summary>
        [Routing("accessToken")]
        public event EventHandler AccessTokenRequest;

        /// <summary>
        /// Occurs when access token is requested.
        /// </summary>
        [Routing("refreshAccessToken")]
        public event EventHandler RefreshAccessTokenRequest;

        /// <summary>
        /// Occurs when an AccessToken is received.
        /// </summary>
        /// <param name="newToken">The new AccessToken.</param>
        [Routing("accessToken")]
        public void AccessTokenReceived(string newToken)
        {
            // Repeating the same token raises no change event, so profile refreshes and
            // registration updates fire only on a real change.
            if (token != newToken)
            {
                token = newToken;
                AccessTokenChanged?.Invoke(this, new Messaging.EventArgs<string>(token));
            }
        }
        
        /// <summary>
        /// Occurs when the user was logged out.
        /// </summary>
        [Routing("logout")]
        public void Logout()
        {
            Clear();
        }

        private string RetrieveToken()
        {
            AccessTokenRequest?.Invoke(this, EventArgs.Empty);
            // Never returns null; callers test for an empty string instead.
            return token ?? string.Empty;
        }

        /// <summary>
        /// Stores OAuth data values to settings.
        /// </summary>
        /// <param name="tokenData">The tokenData as a JSON string</param>
        public void ApplyTokenData(string tokenData)
        {
            if(string.IsNullOrEmpty(tokenData))
            {
                return;
            }

            // The payload is stored before being read back, so the token handed on is exactly what
            // GetStoredToken parses from settings.
            OverwriteTokenWithConnectData(tokenData);
            //Load the new token after login
            AccessTokenReceived(GetStoredToken());
        }

        /// <summary>
        /// Clears the cached user profile.
        /// </summary>
        public void Clear()
        {
            userProfile?.Clear();
        }

        /// <summary>
        /// Refresh the token.
        /// </summary>
        /// <param name="token"> The token to refresh</param>
        /// <returns></returns>
        public Task Refresh(string token)
        {
            // The refresh itself is left to whoever handles the event; the parameter is ignored
            // and the task completes at once.
            RefreshAccessTokenRequest?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(true);
        }

        private string GetStoredToken()
        {
            try
            {
                string userSettings =settings.Get("oe_user", "");
                if(string.IsNullOrEmpty(userSettings))
                {
                    return string.Empty;
                }

                // A missing "access_token" key or malformed JSON throws here and falls through to
                // the empty result below.
                return JsonConvert.DeserializeObject<JObject>(userSettings)["access_token"].ToString();
            }
            catch(Exception ex)
            {
                Log.Error(ex, "Invalid OAuth data saved in settings.");
            }

            return string.Empty;
        }

        private void CheckForConnectAuthData()
        {
            //Check if we have a new connect access token
            string authData = settings.Get("OAuth", "");
            if(!string.IsNullOrEmpty(authData))
            {
                OverwriteTokenWithConnectData(authData);
            }
        }

        private void OverwriteTokenWithConnectData(string connectAuthData)
        {
            // The "OAuth" slot is emptied so the same handover data is not applied again on the
            // next start.
            settings.Set("OAuth", "");
            settings.Set("oe_user", connectAuthData);
        }

        private void UserProfileRefreshHandler(object sender, Messaging.EventArgs<string> e)
        {
            RefreshUserProfile(e.Value).CatchAll();
        }

        private async Task RefreshUserProfile(string accessToken)
        {
            //we don't want to try to get the user profile before having our token
            if (!JwtToken.IsAnonymousToken(accessToken))
            {
                // Refreshes through the shared client, which reads the current token through its
                // validator, not through this parameter.
                await userProfile.Refresh(string.Empty, null);
            }
        }
    }
}

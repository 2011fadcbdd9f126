/*
 * Gives HTTP access to the OE API. ApiClient sends GET and POST requests relative to a base URL
 * and adds the bearer token of the registered IOAuth. It logs each status and throws on a
 * non-success status. JsonApiClient keeps the attributes of a fetched JSON:API document as T, and
 * OeApi reads this device's id through an ApiClient.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Dalrotia.VPN.Core
{
    public interface IApiClient<T>
    {
        Task Refresh(string query, object data);

        void Clear();
    }

    /// <summary>
    /// Requests to one resource of the OE API, with the current bearer token.
    /// </summary>
    public class ApiClient<T>
    {
        /// <summary>
        /// The field is static in a generic class, so all ApiClient instances of one T share this
        /// client and its connections.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public ApiClient(string baseUrl, string path, string name)
        {
            BaseUrl = baseUrl;
            Path = path;
            Name = name;
        }

        public string BaseUrl { get; }

        public string Path { get; }

        public string Name { get; }

        public Task<string> Get(string pathAndQuery)
        {
            // The path is resolved against the base: a base ending in a slash gets the path
            // appended, and a base without one has its last segment replaced.
            return Send(new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(BaseUrl), pathAndQuery)));
        }

        public Task<string> Post(string pathAndQuery, string json)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(BaseUrl), pathAndQuery)) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") });
        }

        private async Task<string> Send(HttpRequestMessage request)
        {
            // Resolve gives null when no IOAuth is registered. In that case, as with an empty
            // token, the request goes out without an Authorization header.
            var token = DiContainer.Resolve<IOAuth>()?.AccessToken;
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await client.SendAsync(request).ConfigureAwait(false);
            // The status is logged before it is checked, so failed requests are logged too.
            Log.Debug($"{Name}: {request.Method} {request.RequestUri} {(int)response.StatusCode}");
            // A non-success status throws HttpRequestException here, so a caller never receives an
            // error body as a result.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps the attributes of a JSON:API resource as T; refreshes only while InputDataValidator
    /// allows.
    /// </summary>
    public class JsonApiClient<T> : IApiClient<T>
    {
        private readonly ApiClient<JObject> apiClient;

        public JsonApiClient(ApiClient<JObject> apiClient)
        {
            this.apiClient = apiClient;
        }

        public Func<bool> InputDataValidator { get; set; } = () => true;

        public T Value { get; private set; }

        public async Task Refresh(string query, object data)
        {
            // A refused refresh leaves the previous Value in place.
            if (!InputDataValidator())
                return;
            // The query is appended to the resource path, e.g. Path "v2/my-device" followed by
            // "?x=1".
            var document = JObject.Parse(await apiClient.Get(apiClient.Path + query).ConfigureAwait(false));
            Value = document["data"]["attributes"].ToObject<T>();
        }

        public void Clear()
        {
            Value = default(T);
        }
    }

    public class UserProfile
    {
        public string Email { get; set; }
    }

    public class OeApi : IOeApi
    {
        private readonly ApiClient<JObject> device;

        public OeApi(string baseUrl)
        {
            device = new ApiClient<JObject>(baseUrl, "v2/my-device", "my_device");
        }

        /// <summary>
        /// The id of this device; 0 when it can't be had.
        /// </summary>
        public async Task<long> GetDeviceId()
        {
            try
            {
                // The id is read from data.id of the response.
                return (long)JObject.Parse(await device.Get(device.Path).ConfigureAwait(false))["data"]["id"];
            }
            catch (Exception e)
            {
                // Network, status and parsing failures all end here, so callers must read 0 as "no
                // id".
                Log.Error(e, "Failed to get the device id.");
                return 0;
            }
        }
    }
}

/*
 * Shared fixtures for every test class in the assembly. The module initializer runs before any
 * test: it gives the process a fresh temporary HOME, puts stubs/bin first on PATH and starts the
 * stub backend on port 5180. Settings resets the stored defaults for each test, points them at
 * that backend and registers them in DiContainer. LoadConnector then resolves the connector
 * plug-in against them. Parallel tests are turned off because all tests share this server, HOME
 * and the static DiContainer.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Dalrotia.Stubs;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared.Mac;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalrotia.Tests
{
    /// <summary>
    /// The stub backend, the settings and the connector plug-in, joined as the app joins them.
    /// </summary>
    public static class Backend
    {
        public const int Port = 5180;
        public static readonly string Url = $"http://127.0.0.1:{Port}/";
        /// <summary>
        /// Walks up one parent folder at a time from the test output folder until it finds the
        /// folder that holds Dalrotia.slnx.
        /// </summary>
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        private static readonly HttpClient client = new HttpClient();

        [ModuleInitializer]
        internal static void Initialize()
        {
            // These variables are set in this process, so the app hosts and scripts that tests
            // start inherit the temporary HOME and the stubbed PATH.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("dalrotia-home").FullName);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            new OeServer(Port).Start();
        }

        public static Settings Settings(params (string Key, string Value)[] values)
        {
            var settings = new Settings();
            // Removes the stored defaults file so that values from an earlier test do not carry
            // over. The backend URLs are then set, and the extra pairs are applied after them so
            // that they can override them.
            File.Delete(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config/Dalrotia/defaults.json"));
            settings.Set("oe_api", Url);
            settings.Set("oe_websocket", $"ws://127.0.0.1:{Port}/acp");
            settings.Set("tracking_url", Url + "track");
            foreach (var (key, value) in values)
                settings.Set(key, value);
            DiContainer.SetInstance<ISettings>(settings);
            return settings;
        }

        /// <summary>
        /// Builds the stored JSON form of a signed-in user, e.g. {"access_token": &lt;token for
        /// subject&gt;}, as kept under oe_user.
        /// </summary>
        public static string User(string subject) => new JObject { ["access_token"] = OeServer.Token(subject) }.ToString();

        public static void LoadConnector()
        {
            DiContainer.SetActivator<IWebViewer>(() => new WebViewer());
            DiContainer.SetActivator<IWebSocket>(() => new WebSocketWrapper());
            // Loads the plug-in from the test output folder and registers its exported IOAuth,
            // IUserManagement and IStore. Tests call this after Settings so that it resolves
            // against that test's settings.
            var exportedTypes = DiContainer.GetExportedTypes(System.Reflection.Assembly.LoadFile(Path.Combine(AppContext.BaseDirectory, "VPN.OeConnector.dll")));
            DiContainer.Register<IOAuth>(exportedTypes);
            DiContainer.Register<IUserManagement>(exportedTypes);
            DiContainer.Register<IStore>(exportedTypes);
            DiContainer.SetInstance<IOeApi>(new OeApi(VpnSettings.OeApiUrl));
        }

        /// <summary>
        /// Starts the gateway stand-in and points the OpenVPN settings at it.
        /// </summary>
        public static async Task<Process> StartGateway(Settings settings)
        {
            var folder = Directory.CreateTempSubdirectory("gateway").FullName;
            // The script gets port 11941 and a fresh folder. It is ready once cert.pem exists and
            // is not empty, and one more second is waited before the settings point at it.
            var gateway = Process.Start("bash", $"{Root}/stubs/gateway/start.sh 11941 {folder}");
            await Until(() => File.Exists($"{folder}/cert.pem") && new FileInfo($"{folder}/cert.pem").Length > 0);
            await Task.Delay(1000);
            settings.Set("openvpn_port", "11941");
            settings.Set("openvpn_ca", File.ReadAllText($"{folder}/cert.pem"));
            return gateway;
        }

        /// <summary>
        /// Blocks on .Result. The test/requests endpoint returns the logged requests for one path
        /// as a JSON array.
        /// </summary>
        public static JArray Requests(string path) => JArray.Parse(client.GetStringAsync($"{Url}test/requests?path={Uri.EscapeDataString(path)}").Result);

        public static Task<HttpResponseMessage> Post(string path) => client.PostAsync(Url + path, new StringContent(""));

        public static async Task Until(Func<bool> condition, int seconds = 10)
        {
            // Checks every 100 ms, up to seconds × 10 times: for example, 10 seconds gives 100
            // checks. The final assert evaluates the condition once more, so it also passes on a
            // success right at the end.
            for (var i = 0; i < seconds * 10 && !condition(); i++)
                await Task.Delay(100);
            Assert.True(condition());
        }

        private static string FindRoot(string folder) => File.Exists(Path.Combine(folder, "Dalrotia.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
    }

    /// <summary>
    /// The page's side of the router: keeps what the app sends.
    /// </summary>
    public class Page : IMessageSender
    {
        public ConcurrentQueue<Message> Messages { get; } = new ConcurrentQueue<Message>();

        public void SendMessage(Message message) => Messages.Enqueue(message);

        /// <summary>
        /// Returns the latest message with that method, or null if none was sent.
        /// </summary>
        public Message Last(string method) => Messages.LastOrDefault(m => m.Method == method);
    }
}

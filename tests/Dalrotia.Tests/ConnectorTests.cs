/*
 * Tests the connector plug-in and the messaging router inside the test process. Route wraps a
 * service in a ReflectionService and a Router whose replies and events go to the Page recorder.
 * The tests then check the results in three places: Page messages, stored settings and DiContainer
 * values, and the stub backend's request log. Each test that uses the plug-in first calls
 * Backend.Settings and then Backend.LoadConnector, so the plug-in reads that test's stored user.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Dalrotia.Stubs;
using Dalrotia.VPN.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalrotia.Tests
{
    public class ConnectorTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with an empty Page.
        /// </summary>
        private readonly Page page = new Page();

        private Router Route(object service)
        {
            var router = new Router(page);
            router.AddAllRoutes(new ReflectionService(service));
            return router;
        }

        [Fact]
        public async Task AuthenticatorTakesOverHandedTokensAndRoutesThem()
        {
            // Two stored users are given. After loading, the handed OAuth token must win, and the
            // OAuth setting must be emptied.
            var settings = Backend.Settings(("oe_user", Backend.User("old")), ("OAuth", Backend.User("handed")));
            Backend.LoadConnector();
            var oauth = DiContainer.Resolve<IOAuth>();
            Assert.Equal(OeServer.Token("handed"), oauth.AccessToken);
            Assert.Equal("", settings.Get("OAuth", null));
            var router = Route(oauth);

            // Handle returns true for a known route. The reply goes to the Page under the same
            // method name.
            Assert.True(await router.Handle(new Message { Id = 1, Method = "userRegistered" }));
            Assert.Equal("true", (string)page.Last("userRegistered").Params);
            // Applying token data pushes userRegistered to the page without any request. For a
            // null-subject token the value is "false", and the token is saved back to oe_user.
            oauth.ApplyTokenData(Backend.User(null));
            Assert.Equal("false", (string)page.Last("userRegistered").Params);
            Assert.Equal(OeServer.Token(null), JObject.Parse(settings.Get("oe_user", ""))["access_token"].ToString());

            var profile = (JsonApiClient<UserProfile>)DiContainer.GetValue("UserProfile");
            // The accessToken message replaces the token and is answered with null params. The
            // user profile then loads from the backend in the background, so the test polls for
            // its email.
            await router.Handle(new Message { Method = "accessToken", Params = OeServer.Token("reader") });
            Assert.Equal(OeServer.Token("reader"), oauth.AccessToken);
            Assert.Null(page.Last("accessToken").Params);
            await Backend.Until(() => profile.Value?.Email == "reader@oe.example");

            await router.Handle(new Message { Method = "logout" });
            // Logout must clear the cached profile.
            Assert.Null(profile.Value);
        }

        [Fact]
        public void BrokenStoredUserGivesAnEmptyToken()
        {
            // Unreadable stored JSON must give an empty token, and loading must not throw.
            Backend.Settings(("oe_user", "{broken"));
            Backend.LoadConnector();
            Assert.Equal("", DiContainer.Resolve<IOAuth>().AccessToken);
        }

        [Fact]
        public async Task PurchaseOpensThePaymentPageAndHandsOnTheNewToken()
        {
            Backend.Settings(("oe_user", Backend.User("buyer")));
            Backend.LoadConnector();
            var router = Route(DiContainer.Resolve<IStore>());
            // The request log outlives tests, so the ACP count is taken before purchasing.
            var acpBefore = Backend.Requests("/v2/my-device").Count(r => (string)r["method"] == "ACP");

            await router.Handle(new Message { Method = "purchase" });
            // The device id is read from the last payment-urls query: the text after the first '='
            // and before the next '&'. For example, "device=abc&lang=en" gives "abc".
            var device = Backend.Requests("/v2/payment-urls").Last()["query"].ToString().Split('=')[1].Split('&')[0];
            await Backend.Until(() => Backend.Requests($"/pay/{device}").Count == 1);
            await router.Handle(new Message { Method = "purchase" });

            var acp = Backend.Requests("/v2/my-device").Where(r => (string)r["method"] == "ACP").ToList();
            // The two purchases together must add exactly one ACP request to /v2/my-device, and it
            // must carry the buyer's bearer token. Each purchase still opens the payment page.
            Assert.Equal(acpBefore + 1, acp.Count);
            Assert.Contains($"Bearer {OeServer.Token("buyer")}", (string)acp.Last()["body"]);
            await Backend.Until(() => Backend.Requests($"/pay/{device}").Count == 2);

            // Marking the device as paid must lead to a newAccessToken message with the paid
            // variant of the buyer's token. The test then polls until the backend refuses a
            // further test/pay post for the device.
            Assert.True((await Backend.Post($"test/pay/{device}")).IsSuccessStatusCode);
            await Backend.Until(() => page.Last("newAccessToken") != null);
            Assert.Equal(OeServer.Token("buyer", true), JObject.Parse((string)page.Last("newAccessToken").Params)["access_token"].ToString());
            await Backend.Until(() => !Backend.Post($"test/pay/{device}").Result.IsSuccessStatusCode);

            var tokens = page.Messages.Count(m => m.Method == "newAccessToken");
            await router.Handle(new Message { Method = "purchase" });
            Assert.True((await Backend.Post($"test/pay/{device}")).IsSuccessStatusCode);
            await Task.Delay(500);
            // One more purchase and payment must give exactly one more newAccessToken after half a
            // second, not several.
            Assert.Equal(tokens + 1, page.Messages.Count(m => m.Method == "newAccessToken"));
        }

        [Fact]
        public async Task PurchaseWithoutADeviceOpensNothing()
        {
            // A token for a null subject gives no device, so purchasing must not request any
            // payment URL.
            Backend.Settings(("oe_user", Backend.User(null)));
            Backend.LoadConnector();
            var urlsBefore = Backend.Requests("/v2/payment-urls").Count;

            await DiContainer.Resolve<IStore>().Purchase();

            Assert.Equal(urlsBefore, Backend.Requests("/v2/payment-urls").Count);
        }

        [Fact]
        public async Task DashboardOpensTheJwtLoginOnlyWithAToken()
        {
            Backend.Settings();
            Backend.LoadConnector();
            await DiContainer.Resolve<IUserManagement>().OpenDashboard();
            Backend.Settings(("oe_user", Backend.User("viewer")));
            Backend.LoadConnector();
            await DiContainer.Resolve<IUserManagement>().OpenDashboard();

            // Only the viewer's call may open the JWT login. An empty token would ask for the bare
            // prefix path, and that path must have no requests.
            var path = $"/en/auth/login/jwt/{OeServer.Token("viewer")}";
            await Backend.Until(() => Backend.Requests(path).Count == 1);
            await Task.Delay(500);
            Assert.Empty(Backend.Requests("/en/auth/login/jwt/"));
        }

        [Fact]
        public async Task RouterBindsPropertiesMethodsAndEvents()
        {
            var service = new RoutedService();
            var router = Route(service);

            // Setting Name with params and reading it back must answer "set", with the reply
            // carrying the reading message's id, 8.
            await router.Handle(new Message { Id = 7, Method = "name", Params = "set" });
            await router.Handle(new Message { Id = 8, Method = "name" });
            Assert.Equal(("set", 8), ((string)page.Last("name").Params, (int)page.Last("name").Id));
            // Double(21) goes through the Task result, so the reply is 42.
            await router.Handle(new Message { Method = "double", Params = 21 });
            Assert.Equal(42, (int)page.Last("double").Params);
            // Raising the routed event sends its value to the page under "changed", with no
            // request from the page.
            service.Raise("raised");
            Assert.Equal("raised", (string)page.Last("changed").Params);
            // An unknown method is not handled, and Handle returns false.
            Assert.False(await router.Handle(new Message { Method = "unknown" }));
        }

        [Fact]
        public void ContainerRegistersInstancesFactoriesAndSharedExports()
        {
            // An unregistered type resolves to null. An activator builds a new object on every
            // Resolve.
            Assert.Null(DiContainer.Resolve<IFormattable>());
            DiContainer.SetActivator<object>(() => new object());
            Assert.NotSame(DiContainer.Resolve<object>(), DiContainer.Resolve<object>());

            var exportedTypes = DiContainer.GetExportedTypes(typeof(RoutedService).Assembly);
            // RoutedService is exported for both interfaces, so both resolve to one shared
            // instance.
            DiContainer.Register<IComparable>(exportedTypes);
            DiContainer.Register<ICloneable>(exportedTypes);
            Assert.Same(DiContainer.Resolve<IComparable>(), DiContainer.Resolve<ICloneable>());
        }

        [DiContainer.Export(typeof(IComparable))]
        [DiContainer.Export(typeof(ICloneable))]
        public class RoutedService : IComparable, ICloneable
        {
            [Routing("name")]
            public string Name { get; set; }

            [Routing("changed")]
            public event EventHandler<EventArgs<string>> Changed;

            [Routing("double")]
            public Task<int> Double(int value) => Task.FromResult(value * 2);

            public void Raise(string value) => Changed?.Invoke(this, new EventArgs<string>(value));

            public int CompareTo(object obj) => 0;

            public object Clone() => this;
        }
    }
}

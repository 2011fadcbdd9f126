/*
 * Drives VPN control the way the page does, by routing messages through a Router into a
 * VpnController built on a chosen connector. The Page records every message sent back, and status
 * is read by sending "status" and taking the latest reply. Both connector types are checked
 * against a local host, and the test runner does not run this class alongside others in the same
 * collection.
 */
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared.Core;
using Dalrotia.VPN.Shared.Mac;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalrotia.Tests
{
    [Collection("SystemVpn")]
    public class VpnControlTests
    {
        /// <summary>
        /// The runner creates a new class instance for each test, so each test starts with an empty
        /// message record.
        /// </summary>
        private readonly Page page = new Page();

        private Router Controller(IVpnConnector vpn)
        {
            // Application ids are registered before the controller's routes are added.
            DiContainer.SetInstance<IApplicationIds>(new MacVpnApplicationIds());
            var router = new Router(page);
            router.AddAllRoutes(new ReflectionService(new VpnController(vpn)));
            return router;
        }

        private async Task<string> Status(Router router)
        {
            await router.Handle(new Message { Method = "status" });
            // Takes the most recent status message, which may be an unrequested update rather than
            // the reply.
            return (string)page.Last("status").Params["status"];
        }

        private Task Connect(Router router) => router.Handle(new Message { Method = "connect", Params = new JObject { ["host"] = "127.0.0.1" } });

        [Fact]
        public async Task OpenVpnConnectsToTheGatewayAndRefusesAWrongToken()
        {
            // The gateway runs with a registered user's settings and is killed in the finally
            // block, even when an assertion fails.
            var gateway = await Backend.StartGateway(Backend.Settings(("oe_user", Backend.User("traveller"))));
            try
            {
                Backend.LoadConnector();
                var router = Controller(new OpenVpnManager(new SocketWrapper(), new FileFactory()));

                await Connect(router);
                Assert.Equal("Connecting", await Status(router));
                await Backend.Until(() => Status(router).Result == "Connected", 20);
                await router.Handle(new Message { Method = "disconnect" });
                await Backend.Until(() => Status(router).Result == "Disconnected");

                // Replaces the token with a null user's data and clears the record, so the check
                // below sees only the second attempt.
                DiContainer.Resolve<IOAuth>().ApplyTokenData(Backend.User(null));
                page.Messages.Clear();
                await Connect(router);
                await Backend.Until(() => Status(router).Result == "Disconnected", 20);
                Assert.DoesNotContain(page.Messages, m => (string)m.Params?["status"] == "Connected");
            }
            finally
            {
                gateway.Kill(true);
            }
        }

        [Fact]
        public async Task SystemVpnConnectsAndDisconnectsFromThePage()
        {
            Backend.Settings(("oe_user", Backend.User("traveller")));
            Backend.LoadConnector();
            var router = Controller(new VpnConnector(new VpnConfigurator("TestRecord", "test label")));

            await Connect(router);
            await Backend.Until(() => Status(router).Result == "Connected");
            // "Connecting" arrives as an unrequested push with a null id while the connection is
            // still coming up.
            Assert.Contains(page.Messages, m => m.Id == null && (string)m.Params["status"] == "Connecting");
            await router.Handle(new Message { Method = "disconnect" });
            await Backend.Until(() => Status(router).Result == "Disconnected");
        }
    }
}

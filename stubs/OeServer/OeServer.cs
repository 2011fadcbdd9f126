// Stand-in for the backend servers on one loopback port: the OE API (profile, device, payment
// URLs, dashboard login, sign-in at /test/token/<user>), the ACP websocket and the endpoints that only receive (tracking, status
// reports, pings). Every request is kept and listed at /test/requests; payment is a billing
// stand-in that stays unpaid until a test posts /test/pay/<device>.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Dalrotia.Stubs
{
    public class OeServer
    {
        private readonly ConcurrentDictionary<string, long> devices = new ConcurrentDictionary<string, long>();
        private readonly ConcurrentDictionary<long, WebSocket> sockets = new ConcurrentDictionary<long, WebSocket>();
        private readonly ConcurrentQueue<JObject> requests = new ConcurrentQueue<JObject>();
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;

        public OeServer(int port)
        {
            prefix = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            new OeServer(int.Parse(args[0])).Start();
            Console.WriteLine("OE server listening");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    Task.Run(() => Serve(context));
                }
            });
        }

        public static string Token(string subject, bool paid = false)
        {
            string Part(JObject o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(o.ToString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var claims = subject == null ? new JObject { ["anonymous"] = true } : new JObject { ["sub"] = subject, ["paid"] = paid };
            return $"{Part(new JObject { ["alg"] = "none" })}.{Part(claims)}.";
        }

        private static string Subject(string authorization)
        {
            try
            {
                var payload = authorization.Substring("Bearer ".Length).Split('.')[1].Replace('-', '+').Replace('_', '/');
                return (string)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))))["sub"];
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var body = await new System.IO.StreamReader(request.InputStream).ReadToEndAsync();
            var subject = Subject(request.Headers["Authorization"]);
            requests.Enqueue(new JObject { ["method"] = request.HttpMethod, ["path"] = path, ["query"] = request.Url.Query, ["subject"] = subject, ["body"] = body, ["time"] = DateTime.UtcNow });
            var segments = path.Trim('/').Split('/');
            var status = 200;
            JToken answer = new JObject();
            if (request.IsWebSocketRequest)
            {
                await Acp((await context.AcceptWebSocketAsync(null)).WebSocket);
                return;
            }
            if (path == "/v2/me")
                answer = subject == null ? null : new JObject { ["data"] = new JObject { ["id"] = subject, ["type"] = "users", ["attributes"] = new JObject { ["email"] = $"{subject}@oe.example" } } };
            else if (path == "/v2/my-device")
                answer = subject == null ? null : new JObject { ["data"] = new JObject { ["id"] = devices.GetOrAdd(subject, _ => devices.Count + 1) } };
            else if (path == "/v2/payment-urls")
                answer = new JObject { ["data"] = new JArray(new JObject { ["attributes"] = new JObject { ["url"] = $"{prefix}pay/{request.QueryString["filter[device]"]}" } }) };
            else if (segments[0] == "pay")
                answer = new JObject { ["device"] = segments[1], ["paid"] = false };
            else if (path.StartsWith("/test/pay/"))
                answer = await Pay(long.Parse(segments[2])) ? answer : null;
            else if (segments[0] == "test" && segments[1] == "token")
                answer = new JObject { ["access_token"] = Token(segments[2]) };
            else if (path == "/test/requests")
                answer = new JArray(requests.Where(r => (string)r["path"] == request.QueryString["path"]));
            else if (segments.Length == 5 && segments[1] == "auth" && segments[3] == "jwt")
                answer = Subject("Bearer " + segments[4]) == null ? null : new JObject { ["dashboard"] = Subject("Bearer " + segments[4]) };
            if (answer == null)
            {
                status = 401;
                answer = new JObject { ["error"] = "not found or not allowed" };
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }

        /// <summary>
        /// Marks a device paid and pushes a new token for its user to the device's socket.
        /// </summary>
        private async Task<bool> Pay(long device)
        {
            var subject = devices.FirstOrDefault(d => d.Value == device).Key;
            if (subject == null || !sockets.TryGetValue(device, out var socket))
                return false;
            var message = new JObject { ["acp"] = "1.0", ["path"] = "/oauth", ["payload"] = new JObject { ["access_token"] = Token(subject, true), ["token_type"] = "bearer" } };
            await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString()), WebSocketMessageType.Text, true, CancellationToken.None);
            return true;
        }

        /// <summary>
        /// ACP: a "PUT /v2/my-device" message binds the device of the bearer's user, made on first
        /// use, to this socket.
        /// </summary>
        private async Task Acp(WebSocket socket)
        {
            var buffer = new byte[65536];
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                    break;
                }
                var message = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
                requests.Enqueue(new JObject { ["method"] = "ACP", ["path"] = message["path"], ["body"] = message.ToString() });
                var subject = Subject((string)message["headers"]?["Authorization"]);
                if ((string)message["verb"] != "PUT" || (string)message["path"] != "/v2/my-device" || subject == null)
                    continue;
                var device = devices.GetOrAdd(subject, _ => devices.Count + 1);
                sockets[device] = socket;
                var reply = new JObject { ["acp"] = "1.0", ["path"] = "/v2/my-device", ["status"] = 200, ["payload"] = new JObject { ["id"] = device } };
                await socket.SendAsync(Encoding.UTF8.GetBytes(reply.ToString()), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            foreach (var closed in sockets.Where(s => s.Value == socket))
                sockets.TryRemove(closed.Key, out _);
        }
    }
}

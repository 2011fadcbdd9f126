/*
 * Keeps a websocket link to the OE endpoint and turns incoming ACP messages into events.
 * StartListening connects, wires the socket's message, close and error handlers, then sends an
 * authorized PUT for /v2/my-device over the same socket. Incoming text is parsed as JSON, and only
 * messages whose path is /oauth are raised through OAuthNotifications, carrying their payload
 * object. IsConnected is set after a successful connect and cleared when the socket reports a
 * close or StopListening closes it.
 */
using System;
using System.Threading.Tasks;
using Dalrotia.VPN.Core;
using Dalrotia.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Dalrotia.VPN.JsOeConnector
{
    public sealed class AcpCommunicator
    {
        #region Fields

        private readonly IWebSocket webSocket;
        private readonly string socketUrl;
        
        #endregion // Fields

        #region Constructors

        /// <summary>
        /// Takes the socket from the DI container and the URL from the VPN settings.
        /// </summary>
        public AcpCommunicator()
            : this(DiContainer.Resolve<IWebSocket>(), VpnSettings.OeWebsocketUrl)
        {
        }

        public AcpCommunicator(IWebSocket webSocket, string socketUrl)
        {
            this.webSocket = webSocket;
            this.socketUrl = socketUrl;
        }

        #endregion // Constructors

        #region Delegates

        public async Task StartListening()
        {
            // An already open socket is left as is, so repeated calls neither reconnect nor resend
            // the device message.
            if (webSocket.Status == WsStatus.Open)
            {
                return;
            }


            if (!await webSocket.Connect(socketUrl))
            {
                // On a failed connect, IsConnected keeps its old value and no handlers are
                // attached.
                throw new Exception("Failed to connect OE websocket.");
            }

            // IsConnected is set before the handlers are attached. A call made while the socket is
            // open returns early, and a reconnect detaches the handlers of the previous connection,
            // so the handlers are never attached twice.
            IsConnected = true;

            // Removing each handler before adding it keeps it attached once, even when
            // StartListening runs again after a close.
            webSocket.OnMessage -= WebSocketOnMessageHandler;
            webSocket.OnClose -= WebSocketOnCloseHandler;
            webSocket.OnError -= WebSocketOnErrorHandler;
            webSocket.OnMessage += WebSocketOnMessageHandler;
            webSocket.OnClose += WebSocketOnCloseHandler;
            webSocket.OnError += WebSocketOnErrorHandler;

            Log.Debug("Oe websocket connect. Listening for ACP notifications...");

            // Sent after the handlers are attached, so a reply to this request reaches
            // WebSocketOnMessageHandler; the access token is read from IOAuth at send time.
            await UpdateMyDevice();
        }
	    
		public bool IsConnected { get; set; }

        public event EventHandler<EventArgs<JObject>> OAuthNotifications;

        internal TimeSpan PingInterval { get; set; } = TimeSpan.FromSeconds(20);

        private async Task UpdateMyDevice()
        {
            // ACP request envelope with protocol version, bearer header, host, path and verb, and
            // no body.
            var myDeviceUpdateMessage = new JObject
            {
                {"acp", "1.0"},
                {
                    "headers",
                    new JObject
                    {
                        {
                            "Authorization",
                            $"Bearer {DiContainer.Resolve<IOAuth>().AccessToken}"
                        }
                    }
                },
                {"host", "vpn"},
                {"path", "/v2/my-device"},
                {"verb", "PUT"}
            };

            await webSocket.Send(JsonConvert.SerializeObject(myDeviceUpdateMessage));
        }

        private void WebSocketOnErrorHandler(object sender, WsErrorEventArgs e)
        {
            Log.Debug($"ACP WebSocket Error: {e.Reason}");
        }
        
        private void WebSocketOnCloseHandler(object sender, WsClosedEventArgs e)
        {
            Log.Debug($"ACP Websocket closed: {e.Reason}");
            // Clearing the flag here covers closes that StopListening did not start.
            IsConnected = false;
        }

        public async Task StopListening()
        {
            // If the socket is not open, nothing is closed or logged and IsConnected is left
            // unchanged.
            if (webSocket.Status != WsStatus.Open)
            {
                return;
            }

            var socketCloseReason = await webSocket.Close();
            Log.Debug($"Oe websocket closed. Error: {socketCloseReason}");
            IsConnected = false;
        }

        private void WebSocketOnMessageHandler(object sender, EventArgs<string> e)
        {
            try
            {
                // Null event args or empty text are dropped without logging.
                if (string.IsNullOrEmpty(e?.Value))
                {
                    return;
                }


                var acpMessage = JsonConvert.DeserializeObject<JObject>(e.Value);
                // Verify this is an ACP message else move on
                if (acpMessage.TryGetValue("path", StringComparison.OrdinalIgnoreCase, out JToken path))
                {
                    Log.Debug($"Acp Notification {path.ToString()}: {e.Value}");
                    if (string.Compare(path.ToString(), "/oauth", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // If "payload" is absent, the resulting exception is caught below and the
                        // event is not raised.
                        OAuthNotifications?.Invoke(this, new EventArgs<JObject>(acpMessage["payload"].ToObject<JObject>()));
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse errors, a missing payload and exceptions thrown by OAuthNotifications
                // subscribers all end here, so none of them propagates to the code that raised
                // OnMessage.
                Log.Debug($"Exception during web socket message deserialization. Message: {e.Value}. Exception: {ex}");

            }
        }

        #endregion
    }
}

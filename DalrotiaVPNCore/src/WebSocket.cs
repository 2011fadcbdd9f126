/*
 * Wraps a ClientWebSocket behind IWebSocket so callers exchange UTF-8 text strings and learn of
 * failures through events rather than exceptions. Connect makes a new socket on each call and,
 * once the handshake succeeds, starts a background receive loop that raises OnMessage for each
 * received chunk. Send and Close act on whichever socket the latest Connect made, so Connect must
 * have run first. A failed connect raises OnError and returns false; a failed receive raises
 * OnError and then OnClose, so the end of the receive loop is always announced through OnClose.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalrotia.Messaging;

namespace Dalrotia.VPN.Core
{
    public enum WsStatus
    {
        Closed,
        Connecting,
        Open
    }

    public class WsClosedEventArgs : EventArgs
    {
        public WsClosedEventArgs(string reason)
        {
            Reason = reason;
        }

        public string Reason { get; }
    }

    public class WsErrorEventArgs : EventArgs
    {
        public WsErrorEventArgs(string reason)
        {
            Reason = reason;
        }

        public string Reason { get; }
    }

    public interface IWebSocket
    {
        WsStatus Status { get; }

        event EventHandler<EventArgs<string>> OnMessage;

        event EventHandler<WsClosedEventArgs> OnClose;

        event EventHandler<WsErrorEventArgs> OnError;

        Task<bool> Connect(string url);

        Task Send(string message);

        Task<string> Close();
    }

    /// <summary>
    /// IWebSocket over ClientWebSocket; received text frames are raised as OnMessage.
    /// </summary>
    public class WebSocketWrapper : IWebSocket
    {
        private ClientWebSocket socket;

        /// <summary>
        /// A null socket (before any Connect) and every state other than Open and Connecting, such
        /// as CloseSent or Aborted, read as Closed.
        /// </summary>
        public WsStatus Status => socket?.State == WebSocketState.Open ? WsStatus.Open : socket?.State == WebSocketState.Connecting ? WsStatus.Connecting : WsStatus.Closed;

        public event EventHandler<EventArgs<string>> OnMessage;

        public event EventHandler<WsClosedEventArgs> OnClose;

        public event EventHandler<WsErrorEventArgs> OnError;

        public async Task<bool> Connect(string url)
        {
            socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(new Uri(url), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                OnError?.Invoke(this, new WsErrorEventArgs(e.Message));
                return false;
            }
            // Not awaited, so the loop runs on the thread pool for the socket's lifetime; it is
            // handed this socket rather than reading the field, so a later Connect does not
            // redirect it.
            Task.Run(() => Receive(socket));
            return true;
        }

        public Task Send(string message)
        {
            // Each call sends the whole message as one text frame, since endOfMessage is true.
            return socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        public async Task<string> Close()
        {
            // CloseOutputAsync only sends our close frame; the returned description is the peer's
            // only if its close frame has already arrived.
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None).ConfigureAwait(false);
            return socket.CloseStatusDescription;
        }

        private async Task Receive(ClientWebSocket webSocket)
        {
            var buffer = new byte[65536];
            try
            {
                while (true)
                {
                    // Each ReceiveAsync result is raised as its own message, so a text message
                    // longer than 65536 bytes, or one the peer splits across frames, arrives as
                    // several OnMessage calls.
                    var result = await webSocket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    OnMessage?.Invoke(this, new EventArgs<string>(Encoding.UTF8.GetString(buffer, 0, result.Count)));
                }
                // Reached only after the peer's close frame, so OnClose carries the peer's close
                // description.
                OnClose?.Invoke(this, new WsClosedEventArgs(webSocket.CloseStatusDescription));
            }
            catch (Exception e)
            {
                OnError?.Invoke(this, new WsErrorEventArgs(e.Message));
                OnClose?.Invoke(this, new WsClosedEventArgs(e.Message));
            }
        }
    }
}

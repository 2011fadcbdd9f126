/*
 * Wraps a TcpClient for line-based text exchange and provides FileFactory, which forwards each
 * call to System.IO.File. Connect opens the connection and starts a background loop that raises
 * LineReceived for each line until the peer closes the stream. Send writes one line ending in a
 * single \n and flushes it at once. Send needs a completed Connect, since the writer is created
 * there.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;

namespace Dalrotia.VPN.Shared.Mac
{
    /// <summary>
    /// ISocket over TcpClient; each received line is raised as LineReceived.
    /// </summary>
    public class SocketWrapper : ISocket
    {
        private TcpClient client;
        private StreamWriter writer;

        public event EventHandler<EventArgs<string>> LineReceived;

        public async Task Connect(string host, int port)
        {
            client = new TcpClient();
            await client.ConnectAsync(host, port);
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(client.GetStream());
            Task.Run(async () =>
            {
                string line;
                // ReadLineAsync returns null at end of stream, which ends the loop; LineReceived
                // handlers run on a thread-pool thread.
                while ((line = await reader.ReadLineAsync()) != null)
                    LineReceived?.Invoke(this, new EventArgs<string>(line));
            }).CatchAll();
        }

        public Task Send(string line)
        {
            return writer.WriteLineAsync(line);
        }

        public void Close()
        {
            client?.Close();
        }
    }

    /// <summary>
    /// The files the app reads and writes.
    /// </summary>
    public class FileFactory
    {
        public bool Exists(string path) => File.Exists(path);

        public string ReadAllText(string path) => File.ReadAllText(path);

        public void WriteAllText(string path, string text) => File.WriteAllText(path, text);

        public void Delete(string path) => File.Delete(path);
    }
}

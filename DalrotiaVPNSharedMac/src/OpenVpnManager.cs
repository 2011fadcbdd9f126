/*
 * Implements IVpnConnector by launching the openvpn program as a child process and steering it
 * over its management interface on a loopback TCP port. StartConnectAsync writes the gateway CA to
 * a temp file, picks a free port, starts openvpn held at startup, connects the injected ISocket
 * and releases the hold; from then on OnManagementLine answers the credential prompt and maps
 * state lines to Status. The stopping flag, set by StartDisconnectAsync or a credential refusal,
 * keeps late state lines from moving Status anywhere but Disconnected, and process exit sets
 * Disconnected. Every change goes through SetStatus, which raises StatusChanged only when the
 * value actually changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared.Core;
using Serilog;

namespace Dalrotia.VPN.Shared.Mac
{
    /// <summary>
    /// Connects through an openvpn client driven over its management socket. The gateway's port
    /// ("openvpn_port") and certificate ("openvpn_ca", PEM) come from settings.
    /// </summary>
    public class OpenVpnManager : IVpnConnector
    {
        private readonly ISocket socket;
        private readonly FileFactory fileFactory;
        private Credentials credentials;
        private Process process;
        private bool stopping;

        public OpenVpnManager(ISocket socket, FileFactory fileFactory)
        {
            this.socket = socket;
            this.fileFactory = fileFactory;
            // Subscribed once for the object's lifetime, so this handler serves every connection
            // the manager makes on the same socket.
            socket.LineReceived += OnManagementLine;
        }

        public VpnStatus Status { get; private set; } = VpnStatus.Disconnected;

        public event EventHandler<EventArgs> StatusChanged;

        public async Task StartConnectAsync(RegionConnectionSettings connectionSettings, Credentials credentials)
        {
            this.credentials = credentials;
            stopping = false;
            SetStatus(VpnStatus.Connecting);
            // The path is fixed, so each connect overwrites the same file.
            var caFile = Path.Combine(Path.GetTempPath(), "dalrotia-gateway-ca.pem");
            fileFactory.WriteAllText(caFile, VpnSettings.Get("openvpn_ca", ""));
            // Binding port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once so openvpn can bind that port for its management interface.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var managementPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // --management-hold makes openvpn wait for "hold release" before connecting,
            // --management-query-passwords makes it ask for username and password over the
            // management socket, and --ifconfig-noexec with --route-noexec keep openvpn from
            // applying addresses or routes itself.
            process = Process.Start(new ProcessStartInfo("openvpn",
                $"--client --dev null --ifconfig-noexec --route-noexec --remote {connectionSettings.Host} {VpnSettings.Get("openvpn_port", "1194")} --nobind --ca {caFile} " +
                $"--auth-user-pass --auth-nocache --management 127.0.0.1 {managementPort} --management-hold --management-query-passwords")
            {
                RedirectStandardOutput = true
            });
            // Without EnableRaisingEvents the Exited handler below would never run.
            process.EnableRaisingEvents = true;
            process.Exited += (s, e) => SetStatus(VpnStatus.Disconnected);
            process.BeginOutputReadLine();
            // openvpn needs time to open its management port: attempts 0 to 49 are retried 100 ms
            // apart (about 5 s), and a SocketException on attempt 50, or any other exception,
            // reaches the caller.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await socket.Connect("127.0.0.1", managementPort);
                    break;
                }
                catch (SocketException) when (attempt < 50)
                {
                    await Task.Delay(100);
                }
            }
            // "state on" makes openvpn push >STATE lines; it goes before "hold release" so the
            // states of the connection attempt are reported.
            await socket.Send("state on");
            await socket.Send("hold release");
        }

        public async Task StartDisconnectAsync()
        {
            // With no process, or one that has already exited, there is nothing to signal, so the
            // status is settled at once.
            if (process == null || process.HasExited)
            {
                SetStatus(VpnStatus.Disconnected);
                return;
            }
            stopping = true;
            SetStatus(VpnStatus.Disconnecting);
            // Disconnected is not set here; it comes later from the EXITING state line or the
            // process's Exited event.
            await socket.Send("signal SIGTERM");
        }

        private void OnManagementLine(object sender, EventArgs<string> e)
        {
            var line = e.Value;
            // The replies name the same "Auth" type openvpn asked for, and both values are quoted
            // so spaces, quotes and backslashes reach openvpn intact.
            if (line.StartsWith(">PASSWORD:Need 'Auth'"))
            {
                socket.Send($"username \"Auth\" {Quote(credentials.UserName)}").CatchAll();
                socket.Send($"password \"Auth\" {Quote(credentials.Password)}").CatchAll();
            }
            else if (line.StartsWith(">PASSWORD:Verification Failed"))
            {
                Log.Error("OpenVPN: the gateway refused the credentials.");
                // Setting stopping first keeps the Connecting states openvpn may report while
                // shutting down from overriding Disconnected.
                stopping = true;
                SetStatus(VpnStatus.Disconnected);
                socket.Send("signal SIGTERM").CatchAll();
            }
            else if (line.StartsWith(">STATE:"))
            {
                // A state line reads ">STATE:time,NAME,...", so index 1 is the state name.
                // Unlisted states give null and leave Status alone; while stopping only
                // Disconnected passes, so a RECONNECTING line after SIGTERM keeps Disconnecting.
                var status = ToVpnStatus(line.Split(',')[1]);
                if (status != null && !(stopping && status != VpnStatus.Disconnected))
                    SetStatus(status.Value);
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again: a"b\c becomes "a\"b\\c".
        /// </summary>
        private static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private static VpnStatus? ToVpnStatus(string state)
        {
            switch (state)
            {
                case "CONNECTED":
                    return VpnStatus.Connected;
                case "EXITING":
                    return VpnStatus.Disconnected;
                case "CONNECTING":
                case "WAIT":
                case "AUTH":
                case "GET_CONFIG":
                case "ASSIGN_IP":
                case "ADD_ROUTES":
                case "RESOLVE":
                case "TCP_CONNECT":
                case "RECONNECTING":
                    return VpnStatus.Connecting;
                default:
                    return null;
            }
        }

        private void SetStatus(VpnStatus status)
        {
            // Skipping unchanged values means a run of Connecting states such as WAIT, AUTH and
            // GET_CONFIG raises StatusChanged only once.
            if (Status == status)
                return;
            Status = status;
            Log.Information($"OpenVPN status {status}");
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

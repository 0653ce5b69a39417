using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace cydetra
{
    /// <summary>
    /// Finds cameras on the local network with a V1 and a V2 UDP probe, and reports each camera
    /// that answers. The formats are described in the README.
    /// </summary>
    public class LimelightDiscoveryService
    {
        /// <summary>
        /// The UDP port cameras listen on for probes.
        /// </summary>
        private const int DiscoveryPort = 48510;

        /// <summary>
        /// The probe text; {0} is the protocol version, 1 or 2.
        /// </summary>
        private const string ProbeFormat = "cydetra discover v{0}";

        /// <summary>
        /// The start of a V1 answer; the hostname follows. A V2 answer is a JSON object instead:
        /// {"hostname": ..., "interfaces": [{"name", "ip", "netmask", "broadcast"}, ...]}.
        /// </summary>
        private const string AnswerV1Prefix = "cydetra camera v1 ";

        private UdpClient? _client;
        private CancellationTokenSource? _cancellation;

        public event EventHandler<LimelightDevice>? LimelightResponded;
        public event EventHandler<LimelightDevice>? LimelightUpdated;

        /// <summary>
        /// Ends any earlier round, sends the V1 and V2 probes to each IPv4 broadcast address (or to
        /// DISCOVERY_ADDRESS alone when it is set), and keeps listening for answers in the
        /// background until <see cref="StopDiscovery"/> or the next round.
        /// </summary>
        public async Task DiscoverLimelightsAsync()
        {
            StopDiscovery();
            var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
            var cancellation = new CancellationTokenSource();
            _client = client;
            _cancellation = cancellation;
            _ = ListenAsync(client, new Dictionary<string, int>(), cancellation.Token);

            foreach (var target in GetProbeTargets())
            {
                foreach (var version in new[] { 1, 2 })
                {
                    var probe = Encoding.UTF8.GetBytes(string.Format(ProbeFormat, version));
                    await client.SendAsync(probe, probe.Length, new IPEndPoint(target, DiscoveryPort));
                }
            }
        }

        /// <summary>
        /// Stops listening for answers.
        /// </summary>
        public void StopDiscovery()
        {
            _cancellation?.Cancel();
            _client?.Dispose();
            _cancellation = null;
            _client = null;
        }

        private static IEnumerable<IPAddress> GetProbeTargets()
        {
            var configured = Environment.GetEnvironmentVariable("DISCOVERY_ADDRESS");
            if (!string.IsNullOrEmpty(configured))
            {
                return new[] { IPAddress.Parse(configured) };
            }

            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(ua =>
                {
                    var address = ua.Address.GetAddressBytes();
                    var mask = ua.IPv4Mask.GetAddressBytes();
                    return new IPAddress(address.Select((b, i) => (byte)(b | ~mask[i])).ToArray());
                })
                .Distinct()
                .ToList();
        }

        private async Task ListenAsync(UdpClient client, Dictionary<string, int> knownVersions, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await client.ReceiveAsync(token);
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is ObjectDisposedException || ex is SocketException)
                {
                    return;
                }

                var sender = result.RemoteEndPoint.Address.ToString();
                var device = ReadAnswer(Encoding.UTF8.GetString(result.Buffer));
                if (device == null || token.IsCancellationRequested)
                {
                    continue;
                }

                device.IpAddress = sender;
                device.ResponseIpAddress = sender;
                if (!knownVersions.TryGetValue(sender, out var knownVersion))
                {
                    knownVersions[sender] = device.Version;
                    LimelightResponded?.Invoke(this, device);
                }
                else if (knownVersion == 1 && device.Version == 2)
                {
                    knownVersions[sender] = 2;
                    LimelightUpdated?.Invoke(this, device);
                }
            }
        }

        /// <summary>
        /// Reads a V1 or V2 answer; returns null for one that can't be read.
        /// </summary>
        private static LimelightDevice? ReadAnswer(string text)
        {
            if (text.StartsWith(AnswerV1Prefix, StringComparison.Ordinal))
            {
                var hostname = text.Substring(AnswerV1Prefix.Length).Trim();
                return hostname.Length == 0 ? null : new LimelightDevice { Version = 1, Hostname = hostname };
            }

            try
            {
                using var json = JsonDocument.Parse(text);
                var hostname = json.RootElement.GetProperty("hostname").GetString();
                if (string.IsNullOrEmpty(hostname))
                {
                    return null;
                }

                var interfaces = json.RootElement.GetProperty("interfaces").EnumerateArray()
                    .Select(ni => new LimelightNetworkInterface
                    {
                        Name = ni.GetProperty("name").GetString() ?? string.Empty,
                        IpAddress = ni.GetProperty("ip").GetString() ?? string.Empty,
                        Netmask = ni.GetProperty("netmask").GetString() ?? string.Empty,
                        Broadcast = ni.GetProperty("broadcast").GetString() ?? string.Empty
                    })
                    .ToList();
                return new LimelightDevice { Version = 2, Hostname = hostname, NetworkInterfaces = interfaces };
            }
            catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
            {
                return null;
            }
        }
    }
}

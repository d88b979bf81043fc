// Stand-in for the SsdpCore library (no registry serves it): SSDP (UPnP discovery) search, listening and answering.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SsdpCore
{
    public static class SsdpMessage
    {
        internal static readonly IPAddress Group = IPAddress.Parse("239.255.255.250");

        /// <summary>The SERVER header: "OS/version UPnP/1.1 product/version".</summary>
        public static string BuildServerString(string product, string version)
            => Environment.OSVersion.Platform + "/" + Environment.OSVersion.Version + " UPnP/1.1 " + product + "/" + version;

        // The start line and the headers (names upper-cased) of an SSDP datagram.
        internal static Dictionary<string, string> Parse(string text, out string startLine)
        {
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            startLine = lines[0].Trim();
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            return headers;
        }

        internal static string Header(Dictionary<string, string> headers, string name)
            => headers.TryGetValue(name, out var v) ? v : null;

        // The local address the system would use to reach a peer (no datagram is sent).
        internal static IPAddress LocalAddressFor(IPAddress remote)
        {
            using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Connect(remote, 1900);
                return ((IPEndPoint)probe.LocalEndPoint).Address;
            }
        }

        // Joins the SSDP group on every IPv4 interface that is up, loopback included.
        internal static void JoinAll(UdpClient udp, IPAddress group)
        {
            foreach (var a in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork))
                try { udp.JoinMulticastGroup(group, a); } catch (SocketException) { }
        }

        internal static UdpClient Bind(IPAddress address, int port)
        {
            var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(address, port));
            return udp;
        }
    }

    /// <summary>A device that answered a search or announced itself.</summary>
    public sealed class SsdpDevice
    {
        public string Location { get; set; }
        public string SearchTarget { get; set; }
        public string Usn { get; set; }
        public string Server { get; set; }
        public IPEndPoint From { get; set; }
    }

    /// <summary>Sends M-SEARCH requests and reports the answers and the ssdp:alive NOTIFYs of the searched type.</summary>
    public sealed class SsdpClient : IDisposable
    {
        readonly Action<TraceLevel, string> _log;
        readonly IPAddress _local;
        UdpClient _search, _notify;
        volatile string _target;

        public event EventHandler<SsdpDevice> DeviceFound;

        public SsdpClient(Action<TraceLevel, string> log, IPAddress localAddress)
        {
            _log = log ?? ((l, m) => { });
            _local = localAddress ?? IPAddress.Any;
        }

        /// <summary>The IPv4 address of the first interface that is up and has a gateway; loopback when none has.</summary>
        public static IPAddress GetPreferredLocalAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetIPProperties())
                .Where(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                .SelectMany(p => p.UnicastAddresses).Select(u => u.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
        }

        public void StartListening()
        {
            if (_search != null) return;
            _search = new UdpClient(new IPEndPoint(_local, 0));
            if (!_local.Equals(IPAddress.Any))
                _search.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, BitConverter.ToInt32(_local.GetAddressBytes(), 0));
            _ = ReceiveAsync(_search);
            try
            {
                _notify = SsdpMessage.Bind(IPAddress.Any, 1900);
                SsdpMessage.JoinAll(_notify, SsdpMessage.Group);
                _ = ReceiveAsync(_notify);
            }
            catch (SocketException ex) { _log(TraceLevel.Warning, "NOTIFY listening unavailable: " + ex.Message); }
            _log(TraceLevel.Info, "listening on " + _search.Client.LocalEndPoint);
        }

        public void SendSearch(string searchTarget, int mx)
        {
            if (_search == null) throw new InvalidOperationException("StartListening first");
            _target = searchTarget;
            var text = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: " + mx + "\r\nST: " + searchTarget + "\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(text);
            _search.Send(bytes, bytes.Length, new IPEndPoint(SsdpMessage.Group, 1900));
            _log(TraceLevel.Verbose, "M-SEARCH sent for " + searchTarget);
        }

        async Task ReceiveAsync(UdpClient udp)
        {
            while (true)
            {
                UdpReceiveResult got;
                try { got = await udp.ReceiveAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }
                var headers = SsdpMessage.Parse(Encoding.UTF8.GetString(got.Buffer), out var start);
                bool answer = start.StartsWith("HTTP/1.1 200", StringComparison.OrdinalIgnoreCase);
                bool alive = start.StartsWith("NOTIFY", StringComparison.OrdinalIgnoreCase)
                    && SsdpMessage.Header(headers, "NTS") == "ssdp:alive"
                    && string.Equals(SsdpMessage.Header(headers, "NT"), _target, StringComparison.OrdinalIgnoreCase);
                if (!answer && !alive) continue;
                var device = new SsdpDevice
                {
                    Location = SsdpMessage.Header(headers, "LOCATION"),
                    SearchTarget = SsdpMessage.Header(headers, answer ? "ST" : "NT"),
                    Usn = SsdpMessage.Header(headers, "USN"),
                    Server = SsdpMessage.Header(headers, "SERVER"),
                    From = got.RemoteEndPoint,
                };
                _log(TraceLevel.Verbose, (answer ? "answer" : "NOTIFY") + " from " + got.RemoteEndPoint + ": " + device.Location);
                try { DeviceFound?.Invoke(this, device); }
                catch (Exception ex) { _log(TraceLevel.Warning, "DeviceFound handler threw: " + ex.Message); }
            }
        }

        public void StopListening()
        {
            _search?.Close(); _search = null;
            _notify?.Close(); _notify = null;
        }

        public void Dispose() => StopListening();
    }

    /// <summary>Answers M-SEARCH requests for one device (ssdp:all, upnp:rootdevice, its uuid or its device type).</summary>
    public sealed class SsdpServer : IDisposable
    {
        readonly string _uuid, _deviceType, _server;
        readonly Func<string, string> _getDeviceXmlUrl;
        readonly int _port;
        readonly Action<TraceLevel, string> _log;
        HashSet<string> _banned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        UdpClient _udp;

        public SsdpServer(string uuid, string deviceType, Func<string, string> getDeviceXmlUrl, string serverString, int? ssdpPort, Action<TraceLevel, string> log)
        {
            _uuid = uuid; _deviceType = deviceType; _getDeviceXmlUrl = getDeviceXmlUrl; _server = serverString;
            _port = ssdpPort ?? 1900;
            _log = log ?? ((l, m) => { });
        }

        /// <summary>Searches from these addresses go unanswered.</summary>
        public void SetBannedPeers(IEnumerable<string> peers)
            => _banned = new HashSet<string>(peers ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        public void Start()
        {
            if (_udp != null) return;
            _udp = SsdpMessage.Bind(IPAddress.Any, _port);
            SsdpMessage.JoinAll(_udp, SsdpMessage.Group);
            _ = ServeAsync(_udp);
            _log(TraceLevel.Info, "answering M-SEARCH for " + _deviceType + " on port " + _port);
        }

        async Task ServeAsync(UdpClient udp)
        {
            var random = new Random();
            while (true)
            {
                UdpReceiveResult got;
                try { got = await udp.ReceiveAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }
                var headers = SsdpMessage.Parse(Encoding.UTF8.GetString(got.Buffer), out var start);
                if (!start.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase)) continue;
                var peer = got.RemoteEndPoint;
                if (_banned.Contains(peer.Address.ToString())) { _log(TraceLevel.Verbose, "search from banned peer " + peer.Address + " ignored"); continue; }
                string st = SsdpMessage.Header(headers, "ST");
                string[] targets = st == "ssdp:all" ? new[] { "upnp:rootdevice", "uuid:" + _uuid, _deviceType }
                    : st == "upnp:rootdevice" || st == "uuid:" + _uuid || string.Equals(st, _deviceType, StringComparison.OrdinalIgnoreCase) ? new[] { st }
                    : new string[0];
                if (targets.Length == 0) continue;
                int.TryParse(SsdpMessage.Header(headers, "MX"), out int mx);
                _ = AnswerAsync(udp, peer, targets, random.Next(0, Math.Max(1, Math.Min(mx, 5)) * 1000));
            }
        }

        // The answer waits a random part of MX, as the search asked.
        async Task AnswerAsync(UdpClient udp, IPEndPoint peer, string[] targets, int delayMs)
        {
            try
            {
                await Task.Delay(delayMs).ConfigureAwait(false);
                string location = _getDeviceXmlUrl(SsdpMessage.LocalAddressFor(peer.Address).ToString());
                foreach (var st in targets)
                {
                    var usn = st.StartsWith("uuid:") ? st : "uuid:" + _uuid + "::" + st;
                    var text = "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nDATE: " + DateTime.UtcNow.ToString("r") + "\r\nEXT:\r\nLOCATION: " + location
                        + "\r\nSERVER: " + _server + "\r\nST: " + st + "\r\nUSN: " + usn + "\r\n\r\n";
                    var bytes = Encoding.ASCII.GetBytes(text);
                    await udp.SendAsync(bytes, bytes.Length, peer).ConfigureAwait(false);
                }
                _log(TraceLevel.Verbose, "answered " + peer + " with " + location);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                _log(TraceLevel.Warning, "answer to " + peer + " failed: " + ex.Message);
            }
        }

        public void Stop()
        {
            _udp?.Close();
            _udp = null;
        }

        public void Dispose() => Stop();
    }
}

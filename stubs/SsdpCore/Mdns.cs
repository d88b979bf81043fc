// Stand-in for the SsdpCore library (no registry serves it): a one-shot mDNS scan (RFC 6762 §5.1).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SsdpCore
{
    /// <summary>One service instance an mDNS scan found.</summary>
    public sealed class MdnsService
    {
        public string Name { get; set; }
        public string HostName { get; set; }
        public string IPAddress { get; set; }
        public ushort Port { get; set; }
        public IDictionary<string, string> Properties { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string ServiceType { get; set; }
    }

    /// <summary>
    /// Asks 224.0.0.251:5353 for the PTR records of service types from an ephemeral port on each
    /// interface, so responders answer by unicast, and folds the PTR/SRV/TXT/A answers into services.
    /// </summary>
    public sealed class MdnsScanner : IDisposable
    {
        static readonly IPEndPoint Group = new IPEndPoint(System.Net.IPAddress.Parse("224.0.0.251"), 5353);
        readonly Action<TraceLevel, string> _log;
        readonly IPAddress _local;
        readonly CancellationTokenSource _disposed = new CancellationTokenSource();

        // localAddress: scan on that interface only; null scans every interface that is up, loopback included.
        public MdnsScanner(Action<TraceLevel, string> log, IPAddress localAddress = null)
        {
            _log = log ?? ((l, m) => { });
            _local = localAddress;
        }

        public Task<List<MdnsService>> ScanAsync(string serviceType, int timeoutMs, CancellationToken cancellationToken = default)
            => ScanAsync(new[] { serviceType }, timeoutMs, cancellationToken);

        public async Task<List<MdnsService>> ScanAsync(string[] serviceTypes, int timeoutMs, CancellationToken cancellationToken = default)
        {
            var types = serviceTypes.Select(t => t.TrimEnd('.') + ".local").ToArray();
            var query = new DnsPacket { Id = (ushort)new Random().Next(1, 65536) };
            foreach (var t in types) query.Questions.Add(new KeyValuePair<string, ushort>(t, DnsPacket.Ptr));
            byte[] bytes = query.ToBytes();
            var answers = new List<KeyValuePair<IPAddress, DnsPacket>>();
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token))
            {
                stop.CancelAfter(timeoutMs);
                var listens = new List<Task>();
                foreach (var address in LocalAddresses())
                {
                    var udp = new UdpClient(new IPEndPoint(address, 0));
                    try
                    {
                        udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, BitConverter.ToInt32(address.GetAddressBytes(), 0));
                        udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                        await udp.SendAsync(bytes, bytes.Length, Group).ConfigureAwait(false);
                        _log(TraceLevel.Verbose, "query for " + string.Join(", ", types) + " sent on " + address);
                        listens.Add(ListenAsync(udp, answers, stop.Token));
                    }
                    catch (SocketException ex)
                    {
                        _log(TraceLevel.Warning, "no query on " + address + ": " + ex.Message);
                        udp.Close();
                    }
                }
                await Task.WhenAll(listens).ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
            var found = Fold(types, answers);
            _log(TraceLevel.Info, found.Count + " service(s) found for " + string.Join(", ", types));
            return found;
        }

        async Task ListenAsync(UdpClient udp, List<KeyValuePair<IPAddress, DnsPacket>> answers, CancellationToken stop)
        {
            using (udp)
            using (stop.Register(udp.Close))
                while (!stop.IsCancellationRequested)
                {
                    UdpReceiveResult got;
                    try { got = await udp.ReceiveAsync().ConfigureAwait(false); }
                    catch (Exception) when (stop.IsCancellationRequested) { return; }
                    catch (SocketException ex) { _log(TraceLevel.Warning, "receive failed: " + ex.Message); return; }
                    try
                    {
                        var packet = DnsPacket.Parse(got.Buffer);
                        if (packet.IsResponse) lock (answers) answers.Add(new KeyValuePair<IPAddress, DnsPacket>(got.RemoteEndPoint.Address, packet));
                    }
                    catch (Exception ex) when (ex is System.IO.InvalidDataException || ex is IndexOutOfRangeException)
                    {
                        _log(TraceLevel.Verbose, "bad answer from " + got.RemoteEndPoint + ": " + ex.Message);
                    }
                }
        }

        // Each PTR answer names an instance; its SRV gives host and port, its TXT the properties, and
        // the host's A record the address (the sender's address when no A record came).
        static List<MdnsService> Fold(string[] types, List<KeyValuePair<IPAddress, DnsPacket>> answers)
        {
            var found = new List<MdnsService>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var answer in answers)
            {
                var records = answer.Value.Records;
                foreach (var ptr in records.Where(r => r.Type == DnsPacket.Ptr && types.Contains(r.Name, StringComparer.OrdinalIgnoreCase)))
                {
                    var srv = records.FirstOrDefault(r => r.Type == DnsPacket.Srv && Same(r.Name, ptr.Target));
                    if (srv == null) continue;
                    var a = records.FirstOrDefault(r => r.Type == DnsPacket.A && Same(r.Name, srv.Target));
                    string ip = (a?.Address ?? answer.Key).ToString();
                    if (!seen.Add(ptr.Target + "|" + ip)) continue;
                    var service = new MdnsService
                    {
                        Name = ptr.Target.Length > ptr.Name.Length ? ptr.Target.Substring(0, ptr.Target.Length - ptr.Name.Length - 1) : ptr.Target,
                        HostName = srv.Target, IPAddress = ip, Port = srv.Port,
                        ServiceType = ptr.Name.Substring(0, ptr.Name.Length - ".local".Length),
                    };
                    foreach (var txt in records.Where(r => r.Type == DnsPacket.Txt && Same(r.Name, ptr.Target)).SelectMany(r => r.Texts))
                    {
                        int eq = txt.IndexOf('=');
                        service.Properties[eq < 0 ? txt : txt.Substring(0, eq)] = eq < 0 ? "" : txt.Substring(eq + 1);
                    }
                    found.Add(service);
                }
            }
            return found;
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        IEnumerable<IPAddress> LocalAddresses()
        {
            if (_local != null) return new[] { _local };
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Distinct().ToList();
        }

        public void Dispose()
        {
            _disposed.Cancel();
        }
    }
}

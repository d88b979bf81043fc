// Stand-in for the SsdpCore library (no registry serves it): WS-Discovery (Probe answers) and its SOAP messages.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SsdpCore
{
    public static class WsdMessage
    {
        const string Soap = "http://www.w3.org/2003/05/soap-envelope";
        const string Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        const string Discovery = "http://schemas.xmlsoap.org/ws/2005/04/discovery";

        /// <summary>The wsa:MessageID of a SOAP request; null when the body is not SOAP or has none.</summary>
        public static string ParseMessageId(string body) => Header(body, "MessageID");

        internal static string Header(string body, string name)
        {
            try
            {
                return XDocument.Parse(body).Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
            }
            catch (System.Xml.XmlException) { return null; }
        }

        /// <summary>The WS-Transfer GetResponse carrying the device's ThisModel and ThisDevice metadata.</summary>
        public static string BuildGetResponse(string messageId, string uuid, string friendlyName, string manufacturer, string modelName, string location)
        {
            string E(string s) => SecurityElement.Escape(s ?? "");
            return Envelope("http://schemas.xmlsoap.org/ws/2004/09/transfer/GetResponse", messageId,
                "<wsx:Metadata xmlns:wsx=\"http://schemas.xmlsoap.org/ws/2004/09/mex\" xmlns:wsdp=\"http://schemas.xmlsoap.org/ws/2006/02/devprof\">" +
                "<wsx:MetadataSection Dialect=\"http://schemas.xmlsoap.org/ws/2006/02/devprof/ThisModel\"><wsdp:ThisModel>" +
                "<wsdp:Manufacturer>" + E(manufacturer) + "</wsdp:Manufacturer><wsdp:ModelName>" + E(modelName) + "</wsdp:ModelName>" +
                "<wsdp:PresentationUrl>" + E(location) + "</wsdp:PresentationUrl></wsdp:ThisModel></wsx:MetadataSection>" +
                "<wsx:MetadataSection Dialect=\"http://schemas.xmlsoap.org/ws/2006/02/devprof/ThisDevice\"><wsdp:ThisDevice>" +
                "<wsdp:FriendlyName>" + E(friendlyName) + "</wsdp:FriendlyName></wsdp:ThisDevice></wsx:MetadataSection>" +
                "<wsx:MetadataSection Dialect=\"http://schemas.xmlsoap.org/ws/2006/02/devprof/Relationship\"><wsdp:Relationship Type=\"http://schemas.xmlsoap.org/ws/2006/02/devprof/host\">" +
                "<wsdp:Host><wsa:EndpointReference><wsa:Address>urn:uuid:" + E(uuid) + "</wsa:Address></wsa:EndpointReference></wsdp:Host>" +
                "</wsdp:Relationship></wsx:MetadataSection></wsx:Metadata>");
        }

        internal static string BuildProbeMatches(string messageId, string uuid, string xaddrs)
            => Envelope(Discovery + "/ProbeMatches", messageId,
                "<wsd:ProbeMatches><wsd:ProbeMatch><wsa:EndpointReference><wsa:Address>urn:uuid:" + SecurityElement.Escape(uuid) +
                "</wsa:Address></wsa:EndpointReference><wsd:Types>wsdp:Device</wsd:Types><wsd:XAddrs>" + SecurityElement.Escape(xaddrs) +
                "</wsd:XAddrs><wsd:MetadataVersion>1</wsd:MetadataVersion></wsd:ProbeMatch></wsd:ProbeMatches>");

        static string Envelope(string action, string relatesTo, string body)
            => "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + Soap + "\" xmlns:wsa=\"" + Addressing + "\" xmlns:wsd=\"" + Discovery + "\">" +
               "<soap:Header><wsa:To>" + Addressing + "/role/anonymous</wsa:To><wsa:Action>" + action + "</wsa:Action>" +
               "<wsa:MessageID>urn:uuid:" + Guid.NewGuid() + "</wsa:MessageID><wsa:RelatesTo>" + SecurityElement.Escape(relatesTo ?? "") + "</wsa:RelatesTo></soap:Header>" +
               "<soap:Body>" + body + "</soap:Body></soap:Envelope>";
    }

    /// <summary>Answers WS-Discovery Probes (UDP 3702) for device types with a ProbeMatch pointing at the metadata URL.</summary>
    public sealed class WsdServer : IDisposable
    {
        readonly string _uuid;
        readonly Func<string, string> _getMetadataUrl;
        readonly Action<TraceLevel, string> _log;
        UdpClient _udp;

        public WsdServer(string uuid, Func<string, string> getMetadataUrl, Action<TraceLevel, string> log)
        {
            _uuid = uuid; _getMetadataUrl = getMetadataUrl;
            _log = log ?? ((l, m) => { });
        }

        public void Start()
        {
            if (_udp != null) return;
            _udp = SsdpMessage.Bind(IPAddress.Any, 3702);
            SsdpMessage.JoinAll(_udp, SsdpMessage.Group);
            _ = ServeAsync(_udp);
            _log(TraceLevel.Info, "answering Probes on port 3702");
        }

        async Task ServeAsync(UdpClient udp)
        {
            while (true)
            {
                UdpReceiveResult got;
                try { got = await udp.ReceiveAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }
                string body = Encoding.UTF8.GetString(got.Buffer);
                string action = WsdMessage.Header(body, "Action");
                if (action == null || !action.EndsWith("/Probe", StringComparison.Ordinal)) continue;
                string types = WsdMessage.Header(body, "Types");
                if (!string.IsNullOrEmpty(types) && types.IndexOf("Device", StringComparison.OrdinalIgnoreCase) < 0) continue;
                try
                {
                    string url = _getMetadataUrl(SsdpMessage.LocalAddressFor(got.RemoteEndPoint.Address).ToString());
                    var bytes = Encoding.UTF8.GetBytes(WsdMessage.BuildProbeMatches(WsdMessage.ParseMessageId(body), _uuid, url));
                    await udp.SendAsync(bytes, bytes.Length, got.RemoteEndPoint).ConfigureAwait(false);
                    _log(TraceLevel.Verbose, "ProbeMatch sent to " + got.RemoteEndPoint);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    _log(TraceLevel.Warning, "ProbeMatch to " + got.RemoteEndPoint + " failed: " + ex.Message);
                }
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

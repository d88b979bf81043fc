/*
 * Advertises this host on the local network three ways: SSDP, WS-Discovery and an mDNS service
 * registered through native dnsapi.dll calls. Start takes _lock and builds one UUID and friendly
 * name from the settings. It then brings the services up in order: SSDP, then WS-Discovery, then
 * mDNS. If any step throws, whatever was already built is torn down. Stop copies the held
 * resources under the lock, clears the fields, and tears the copies down outside it. The static
 * helpers GetDeviceXml and GetWsdMetadataResponse call the same GenerateUuid, so the UDN they
 * return matches the UUID the servers advertise for the same port.
 */
using SsdpCore;
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace ZalreRio.Core
{
    /// <summary>
    /// UPnP/SSDP discovery module. Announces the MusicBee remote API so that
    /// clients on the LAN can find the ZalreRio automatically.
    /// Uses the SsdpCore library for SSDP and WS-Discovery, and native
    /// dnsapi.dll calls for mDNS registration.
    /// </summary>
    public class DiscoveryModule : IModule, IDisposable
    {
        /// <summary>
        /// Read when Start runs, and again inside the URL lambdas each time they are invoked, so
        /// those URLs use the RestPort value current at that moment.
        /// </summary>
        private readonly HubSettings _settings;

        /// <summary>
        /// Set by Start and cleared to null by Stop or by a failed Start; Stop uses null to mean
        /// nothing is left to tear down.
        /// </summary>
        private SsdpServer _ssdpServer;
        private WsdServer _wsdServer;

        private static readonly Logger _logger = HubLogger.GetLogger("Discovery");
        // Wrapper that adapts SsdpCore's (level, message) log signature to our
        // HubLogger with a fixed tag prefix.
        private static void LogDiscovery(string tag, System.Diagnostics.TraceLevel level, string msg)
        {
            // Off and Verbose reach the default branch, which logs at Trace and puts the level
            // into the tag.
            switch (level)
            {
                case System.Diagnostics.TraceLevel.Error:
                    _logger.Error("[{Tag}] {Message}", tag, msg);
                    break;
                case System.Diagnostics.TraceLevel.Warning:
                    _logger.Warn("[{Tag}] {Message}", tag, msg);
                    break;
                case System.Diagnostics.TraceLevel.Info:
                    _logger.Debug("[{Tag}] {Message}", tag, msg);  // Info from SsdpCore is very chatty; map to Debug
                    break;
                default:
                    _logger.Trace("[{Tag}/{Level}] {Message}", tag, level, msg);
                    break;
            }
        }

        /// <summary>
        /// Sent as the SSDP device type and written into device.xml as deviceType, so both
        /// descriptions name the same type.
        /// </summary>
        private const string DeviceType = "urn:dorvelor-com:device:ZalreRio:1";

        /// <summary>
        /// Used in the SSDP server string, the mDNS TXT "version" value and the device.xml
        /// modelNumber.
        /// </summary>
        private const string Version = "0.5";

        /// <summary>
        /// Generate a stable UUID from the machine hostname and port.
        /// </summary>
        internal static string GenerateUuid(int port)
        {
            // Simple deterministic UUID based on machine name
            // Format: zalrerio-{machinename_hash}-{port}
            uint hash = 2166136261; // FNV-1a offset basis
            // Only the machine name and the port feed the result, so changing DiscoveryName keeps
            // the same UUID, while changing RestPort changes it.
            string name = Environment.MachineName;
            foreach (char c in name)
            {
                // Upper-casing each character makes the hash ignore the case of the machine name;
                // in an unchecked context the multiply wraps modulo 2^32.
                hash ^= char.ToUpperInvariant(c);
                hash *= 16777619;
            }
            // "X8" always yields eight upper-case hex digits, zero-padded, so port 8080 gives
            // "zalrerio-" followed by eight hex digits and then "-8080".
            string hashStr = hash.ToString("X8");
            return $"zalrerio-{hashStr}-{port}";
        }

        public static string GetFriendlyName(HubSettings settings)
        {
            // For example, DiscoveryName "  Den " gives "ZalreRio (Den)", and a blank name gives
            // the machine name in the parentheses.
            string hostname = GetHostName(settings);
            return $"ZalreRio ({hostname})";
        }

        // Configured discovery host name, falling back to the machine's own.

        public static string GetHostName(HubSettings settings)
        {
            // A null settings object is accepted here and falls back to the machine name through
            // the ?. operator.
            return string.IsNullOrWhiteSpace(settings?.DiscoveryName)
                ? Environment.MachineName
                : settings.DiscoveryName.Trim();
        }

        public string Name => "Discovery";
        /// <summary>
        /// Set from settings in the constructor; Start and Stop never read it, so honouring it is
        /// up to the caller.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Written inside _lock by Start, but written outside it at the end of Stop.
        /// </summary>
        private ModuleStatus _status = ModuleStatus.Stopped;
        public ModuleStatus Status => _status;

        private readonly object _lock = new object();

        public DiscoveryModule(HubSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            Enabled = settings.DiscoveryEnabled;
        }

        public void Start()
        {
            // Serialises concurrent Start calls with each other and with the field snapshot taken
            // in Stop.
            lock (_lock)
            {
                // Only Running short-circuits, so a Start after an Error status builds every
                // service again.
                if (_status == ModuleStatus.Running) return;

                try
                {
                    _status = ModuleStatus.Starting;

                    string uuid = GenerateUuid(_settings.RestPort);
                    string friendlyName = GetFriendlyName(_settings);

                    // Start SSDP listener (handles M-SEARCH discovery)
                    _logger.Debug("Starting SSDP server...");
                    _ssdpServer = new SsdpServer(
                        uuid,
                        DeviceType,
                        getDeviceXmlUrl: (localIp) => $"http://{localIp}:{_settings.RestPort}/device.xml",
                        serverString: SsdpMessage.BuildServerString("ZalreRio", Version),
                        ssdpPort: null,
                        log: (level, msg) => LogDiscovery("SSDP", level, msg));
                    // The banned-peer list is handed over before Start is called on the server.
                    _ssdpServer.SetBannedPeers(_settings.BannedPeers);
                    _ssdpServer.Start();

                    // Start WS-Discovery responder (handles Probe/GetMetadata)
                    _logger.Debug("Starting WS-Discovery server...");
                    _wsdServer = new WsdServer(
                        uuid,
                        getMetadataUrl: (localIp) => $"http://{localIp}:{_settings.RestPort}/wsd",
                        log: (level, msg) => LogDiscovery("WSD", level, msg));
                    _wsdServer.Start();

                    // Register Zeroconf / mDNS service (_http._tcp.local)
                    StartMdns(friendlyName);

                    // StartMdns catches its own exceptions, so an mDNS failure still leaves the
                    // module Running; only SSDP or WS-Discovery failures reach the catch below.
                    _status = ModuleStatus.Running;
                    _logger.Info("Discovery started as \"{FriendlyName}\" (UUID: {Uuid})", friendlyName, uuid);
                }
                catch (Exception ex)
                {
                    // Cleanup runs in reverse order of creation: mDNS, then WS-Discovery, then
                    // SSDP. Each Stop and Dispose sits in its own swallowing try, so one failure
                    // does not skip the rest, and the bare throw rethrows the original exception.
                    _status = ModuleStatus.Error;
                    _logger.Error(ex, "Failed to start discovery");
                    // Clean up any partially constructed service on failure
                    StopMdns(_mdnsInstance);
                    // StopMdns has already used _mdnsCallback at this point; the callback is
                    // cleared only after deregistration.
                    _mdnsInstance = IntPtr.Zero;
                    _mdnsCallback = null;
                    if (_wsdServer != null) { try { _wsdServer.Stop(); } catch { } try { _wsdServer.Dispose(); } catch { } _wsdServer = null; }
                    if (_ssdpServer != null) { try { _ssdpServer.Stop(); } catch { } try { _ssdpServer.Dispose(); } catch { } _ssdpServer = null; }
                    throw;
                }
            }
        }

        // Native dnsapi.dll interop — avoids shell-out to dns-sd.exe / Bonjour,
        // which is not bundled with Windows 10/11.  Zero extra runtime deps.

        private NativeMdns.RegisterCallback _mdnsCallback;
        /// <summary>
        /// Handle returned by ConstructInstance and owned by this module; IntPtr.Zero means no mDNS
        /// registration is held. StopMdns frees it.
        /// </summary>
        private IntPtr _mdnsInstance = IntPtr.Zero;

        /// <summary>
        /// Register ZalreRio as a Zeroconf / mDNS service on the LAN using native
        /// DnsServiceConstructInstance + DnsServiceRegister (Windows 10 1809+).
        ///
        /// The service is registered as "{friendlyName}._http._tcp.local" on the
        /// REST port.
        ///
        /// TXT records: path=/, version.
        ///
        /// If dnsapi.dll or DnsServiceConstructInstance are unavailable (older
        /// Windows), a warning is logged and discovery continues without
        /// Zeroconf registration.
        /// </summary>
        private void StartMdns(string friendlyName)
        {
            try
            {
                // For example, friendly name "ZalreRio (Den)" becomes "ZalreRio
                // (Den)._http._tcp.local".
                string serviceName = $"{friendlyName}._http._tcp.local";
                // The host name is the machine name, not DiscoveryName.
                string hostName = $"{Environment.MachineName}.local";

                // keys and values are parallel arrays, and ConstructInstance passes keys.Length as
                // the property count, so both must stay the same length.
                string[] keys = { "path", "version" };
                string[] values = { "/", Version };

                // The REST port is narrowed to ushort for the native call.
                _mdnsInstance = NativeMdns.ConstructInstance(
                    serviceName,
                    hostName,
                    (ushort)_settings.RestPort,
                    keys,
                    values);

                // Leaving _mdnsInstance at Zero here makes StopMdns and Stop treat mDNS as never
                // registered.
                if (_mdnsInstance == IntPtr.Zero)
                {
                    _logger.Warn("mDNS: DnsServiceConstructInstance returned null — skipping");
                    return;
                }

                // Keep a strong reference to the callback to prevent GC
                _mdnsCallback = (uint status, IntPtr context, IntPtr instance) =>
                {
                    if (status == 0)
                        _logger.Debug("mDNS: Service registered successfully");
                    else
                        _logger.Warn("mDNS: Registration callback status {Status}", status);
                };

                // Register turns the delegate into a function pointer; the _mdnsCallback field
                // keeps that delegate alive for as long as native code may call it.
                uint result = NativeMdns.Register(_mdnsInstance, _mdnsCallback);
                // A nonzero result is logged only at Debug, and the instance stays held and is
                // reported as registered below.
                if (result == 0)
                    _logger.Debug("mDNS: DnsServiceRegister returned success");
                else
                    _logger.Debug("mDNS: DnsServiceRegister returned {Result} (9506 = pending)", result);

                _logger.Info("mDNS: Registered \"{ServiceName}\" on port {Port}",
                    serviceName, _settings.RestPort);
            }
            catch (EntryPointNotFoundException)
            {
                // The specific catches come before the general Exception catch, because C# matches
                // catch clauses in order.
                _logger.Warn("mDNS: DnsServiceRegister not available (requires Windows 10 1809+) — skipping");
            }
            catch (DllNotFoundException)
            {
                _logger.Warn("mDNS: dnsapi.dll not found — skipping");
            }
            catch (Exception ex)
            {
                _logger.Warn("mDNS: Failed to register — {Message}", ex.Message);
            }
        }

        public void Stop()
        {
            // These locals hold the resources taken from the fields, so teardown can run after
            // _lock is released.
            SsdpServer ssdp;
            WsdServer wsd;
            IntPtr mdnsSnapshot;
            lock (_lock)
            {
                // Snapshot resources under lock, then clear field pointers.
                // This avoids blocking in ssdp.Stop() while holding _lock,
                // which could stall Start() or Dispose().
                ssdp = _ssdpServer;
                wsd = _wsdServer;
                mdnsSnapshot = _mdnsInstance;
                _ssdpServer = null;
                _wsdServer = null;
                _mdnsInstance = IntPtr.Zero;
            }

            // Returns early when nothing is held. _status is then left as it was, for example
            // Error after a failed Start.
            if (ssdp == null && wsd == null && mdnsSnapshot == IntPtr.Zero) return;

            // Stop mDNS registration (native call — fast, safe outside lock)
            StopMdns(mdnsSnapshot);

            // WS-Discovery is stopped and disposed before SSDP.
            if (wsd != null)
            {
                // Dispose below still runs when Stop throws, because each call has its own try.
                try
                {
                    _logger.Debug("Stopping WS-Discovery server...");
                    wsd.Stop();
                }
                catch (Exception ex) { _logger.Warn("Error stopping WS-Discovery server: {Message}", ex.Message); }
                try { wsd.Dispose(); }
                catch (Exception ex) { _logger.Warn("Error disposing WS-Discovery server: {Message}", ex.Message); }
            }

            // ssdp.Stop() may block — outside _lock.
            if (ssdp != null)
            {
                // Same stop-then-dispose pattern as WS-Discovery, each step guarded on its own.
                try
                {
                    _logger.Debug("Stopping SSDP server...");
                    ssdp.Stop();
                }
                catch (Exception ex) { _logger.Warn("Error stopping SSDP server: {Message}", ex.Message); }
                try { ssdp.Dispose(); }
                catch (Exception ex) { _logger.Warn("Error disposing SSDP server: {Message}", ex.Message); }
            }

            // Keep the callback referenced while native deregistration may still complete.
            if (mdnsSnapshot == IntPtr.Zero) _mdnsCallback = null;
            // Reached only when at least one resource was held.
            _status = ModuleStatus.Stopped;
            _logger.Info("Discovery stopped");
        }

        /// <summary>
        /// Uses the _mdnsCallback field for deregistration, so the field must still be set when
        /// this is called.
        /// </summary>
        private void StopMdns(IntPtr mdnsInstance)
        {
            if (mdnsInstance == IntPtr.Zero) return;
            try
            {
                // Deregistration comes before FreeInstance, and the free is still attempted if
                // deregistration throws.
                NativeMdns.Deregister(mdnsInstance, _mdnsCallback);
                _logger.Debug("mDNS: Service deregistered");
            }
            catch (Exception ex)
            {
                _logger.Warn("mDNS: Error deregistering — {Message}", ex.Message);
            }
            try
            {
                NativeMdns.FreeInstance(mdnsInstance);
            }
            catch (Exception ex)
            {
                _logger.Warn("mDNS: Error freeing instance — {Message}", ex.Message);
            }
        }

        public void Dispose()
        {
            // A second Dispose or Stop finds every field cleared and returns early at the empty
            // check in Stop.
            Stop();
        }

        /// <summary>
        /// Native dnsapi.dll interop for mDNS service registration.
        /// DnsServiceRegister / DnsServiceConstructInstance were added in Windows 10 1809.
        /// No third-party packages required.
        /// </summary>
        private static class NativeMdns
        {
            // DNS_SERVICE_REGISTER_REQUEST structure layout (version 1)
            // From dns.h — explicit sequential layout
            [StructLayout(LayoutKind.Sequential)]
            private struct DNS_SERVICE_REGISTER_REQUEST
            {
                /// <summary>
                /// Field order and types must follow the native request layout under
                /// LayoutKind.Sequential; reordering or resizing any field changes the marshalled
                /// struct.
                /// </summary>
                public uint Version;
                public uint InterfaceIndex;
                public IntPtr pServiceInstance;
                public IntPtr pRegisterCompletionCallback;
                public IntPtr pQueryContext;
                public IntPtr hCredentials;
                public int unicastEnabled;
            }

            /// <summary>
            /// CharSet.Unicode passes the service and host names as UTF-16; keys and values go as
            /// arrays of UTF-16 string pointers.
            /// </summary>
            [DllImport("dnsapi.dll", CharSet = CharSet.Unicode, SetLastError = true,
                EntryPoint = "DnsServiceConstructInstance")]
            private static extern IntPtr DnsServiceConstructInstance(
                string pServiceName, string pHostName,
                IntPtr pIp4, IntPtr pIp6,
                ushort wPort, ushort wPriority, ushort wWeight,
                uint dwPropertiesCount,
                [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]
                string[] keys,
                [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]
                string[] values);

            /// <summary>
            /// Takes the request by ref, so the struct is marshalled in place for the call.
            /// </summary>
            [DllImport("dnsapi.dll", SetLastError = true, EntryPoint = "DnsServiceRegister")]
            private static extern uint DnsServiceRegister(
                ref DNS_SERVICE_REGISTER_REQUEST pRequest,
                IntPtr pCancel);

            [DllImport("dnsapi.dll", SetLastError = true, EntryPoint = "DnsServiceDeRegister")]
            private static extern uint DnsServiceDeRegister(
                ref DNS_SERVICE_REGISTER_REQUEST pRequest,
                IntPtr pCancel);

            [DllImport("dnsapi.dll", EntryPoint = "DnsServiceFreeInstance")]
            private static extern void DnsServiceFreeInstance(IntPtr pInstance);

            public static IntPtr ConstructInstance(string serviceName, string hostName,
                ushort port, string[] keys, string[] values)
            {
                // No IPv4 or IPv6 address is supplied, and priority and weight are zero; only
                // name, host, port and TXT pairs are passed.
                return DnsServiceConstructInstance(
                    serviceName, hostName,
                    IntPtr.Zero, IntPtr.Zero,
                    port, 0, 0,
                    (uint)keys.Length, keys, values);
            }

            public static uint Register(IntPtr instance, RegisterCallback callback)
            {
                // Only the instance and the callback pointer are filled in; the other fields are
                // zero apart from Version 1.
                var req = new DNS_SERVICE_REGISTER_REQUEST
                {
                    Version = 1,
                    InterfaceIndex = 0,
                    pServiceInstance = instance,
                    pRegisterCompletionCallback = Marshal.GetFunctionPointerForDelegate(callback),
                    pQueryContext = IntPtr.Zero,
                    hCredentials = IntPtr.Zero,
                    unicastEnabled = 0
                };
                return DnsServiceRegister(ref req, IntPtr.Zero);
            }

            public static uint Deregister(IntPtr instance, RegisterCallback callback)
            {
                // Built the same way as in Register, carrying the same instance and callback
                // pointer.
                var req = new DNS_SERVICE_REGISTER_REQUEST
                {
                    Version = 1,
                    InterfaceIndex = 0,
                    pServiceInstance = instance,
                    pRegisterCompletionCallback = Marshal.GetFunctionPointerForDelegate(callback),
                    pQueryContext = IntPtr.Zero,
                    hCredentials = IntPtr.Zero,
                    unicastEnabled = 0
                };
                return DnsServiceDeRegister(ref req, IntPtr.Zero);
            }

            public static void FreeInstance(IntPtr instance)
            {
                // A Zero handle is ignored, so callers need no check of their own.
                if (instance != IntPtr.Zero)
                    DnsServiceFreeInstance(instance);
            }

            /// <summary>
            /// The parameter list must match what the native completion callback is called with:
            /// status, context, instance.
            /// </summary>
            public delegate void RegisterCallback(uint status, IntPtr context, IntPtr instance);
        }

        // -----------------------------------------------------------------------
        // Static helpers
        // -----------------------------------------------------------------------

        /// <summary>Building the device.xml document served at /device.xml.</summary>
        public static string GetDeviceXml(string hostname, int port, string friendlyName)
        {
            // Derive UUID with the same formula as Start() so they match.
            string uuid = GenerateUuid(port);
            // SecurityElement.Escape replaces XML special characters, so "A&B" becomes "A&amp;B".
            // The UUID, DeviceType and Version are inserted unescaped.
            string escapedHost = SecurityElement.Escape(hostname);
            string escapedName = SecurityElement.Escape(friendlyName);
            return
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<root xmlns=\"urn:schemas-upnp-org:device-1-0\">\r\n" +
                "  <specVersion>\r\n" +
                "    <major>1</major>\r\n" +
                "    <minor>0</minor>\r\n" +
                "  </specVersion>\r\n" +
                "  <device>\r\n" +
                $"    <deviceType>{DeviceType}</deviceType>\r\n" +
                $"    <friendlyName>{escapedName}</friendlyName>\r\n" +
                "    <manufacturer>DORVELOR Research</manufacturer>\r\n" +
                "    <manufacturerURL>https://dorvelor.com</manufacturerURL>\r\n" +
                "    <modelDescription>ZalreRio - The bridge to everything else</modelDescription>\r\n" +
                "    <modelName>ZalreRio</modelName>\r\n" +
                $"    <modelNumber>{Version}</modelNumber>\r\n" +
                "    <modelURL>https://dorvelor.com/zalrerio</modelURL>\r\n" +
                $"    <UDN>uuid:{uuid}</UDN>\r\n" +
                $"    <presentationURL>http://{escapedHost}:{port}/</presentationURL>\r\n" +
                "    <serviceList>\r\n" +
                "      <service>\r\n" +
                "        <serviceType>urn:dorvelor-com:service:MusicBeeControl:1</serviceType>\r\n" +
                "        <serviceId>urn:dorvelor-com:serviceId:MusicBeeControl</serviceId>\r\n" +
                $"        <controlURL>/api</controlURL>\r\n" +
                $"        <eventSubURL>/ws</eventSubURL>\r\n" +
                $"        <SCPDURL>/docs</SCPDURL>\r\n" +
                "      </service>\r\n" +
                "    </serviceList>\r\n" +
                "  </device>\r\n" +
                "</root>";
        }

        /// <summary>
        /// Build a WS-Discovery GetMetadataResponse from a Probe/GetMetadata request.
        /// Returns the SOAP XML string.
        /// </summary>
        public static string GetWsdMetadataResponse(string requestBody, string hostname, int port, string friendlyName)
        {
            // Same UUID formula as Start, so the metadata identifies the same device that SSDP and
            // WS-Discovery announce.
            string uuid = GenerateUuid(port);
            // When no message ID can be parsed from the request, the response relates to
            // "urn:uuid:unknown".
            string messageId = WsdMessage.ParseMessageId(requestBody) ?? "urn:uuid:unknown";
            // The host name is escaped for XML before it is placed in the location URL.
            string location = $"http://{SecurityElement.Escape(hostname)}:{port}/";
            return WsdMessage.BuildGetResponse(messageId, uuid, friendlyName,
                "DORVELOR Research", "ZalreRio", location);
        }
    }
}

// Stand-in for a Google Cast speaker (a device, not rebuilt here). It advertises _googlecast._tcp over mDNS,
// answers GET /setup/eureka_info on its HTTP port and serves the Cast v2 channel (TLS with a self-made
// certificate, 4-byte big-endian length-prefixed CastMessage frames) for the connection, heartbeat, receiver
// and media namespaces. It fetches each media URL it is given and moves the position by the clock; no sound.
//   mono CastSpeaker.exe [address] [name] [http port] [cast port]    (defaults: 127.0.0.1 "Cast Speaker" 8008 8009)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SsdpCore;

namespace CastSpeaker
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            string name = args.Length > 1 ? args[1] : "Cast Speaker";
            int httpPort = args.Length > 2 ? int.Parse(args[2]) : 8008;
            int castPort = args.Length > 3 ? int.Parse(args[3]) : 8009;
            new Speaker(address, name, httpPort, castPort).Start();
            Console.WriteLine("ready: " + name + " on " + address + ", http " + httpPort + ", cast " + castPort);
            Thread.Sleep(Timeout.Infinite);
        }

        internal static void Log(string line) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + line);
    }

    internal sealed class Speaker
    {
        const string ServiceType = "_googlecast._tcp.local";
        const string Connection = "urn:x-cast:com.google.cast.tp.connection", Heartbeat = "urn:x-cast:com.google.cast.tp.heartbeat",
            Receiver = "urn:x-cast:com.google.cast.receiver", Media = "urn:x-cast:com.google.cast.media";
        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly IPAddress _address;
        readonly string _name, _id;
        readonly int _httpPort, _castPort;
        readonly object _gate = new object();
        readonly List<Peer> _peers = new List<Peer>();

        // Receiver and media state, guarded by _gate.
        double _volume = 0.5;
        bool _muted;
        string _appId, _sessionId, _transportId;
        int _transports, _mediaSessionId, _nextItemId = 1, _current = -1;
        readonly List<JsonObject> _items = new List<JsonObject>();
        string _playerState = "IDLE", _idleReason, _repeatMode = "REPEAT_OFF";
        double _position;
        DateTime _since;
        CancellationTokenSource _fetch;
        Timer _clock;

        public Speaker(IPAddress address, string name, int httpPort, int castPort)
        {
            _address = address; _name = name; _httpPort = httpPort; _castPort = castPort;
            using (var md5 = MD5.Create())
                _id = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(name + "|" + address + "|" + castPort)).Select(b => b.ToString("x2")));
        }

        public void Start()
        {
            var cert = MakeCertificate();
            var cast = new TcpListener(_address, _castPort);
            cast.Start();
            var http = new HttpListener();
            http.Prefixes.Add("http://" + _address + ":" + _httpPort + "/");
            http.Start();
            var mdns = new UdpClient();
            mdns.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mdns.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
            mdns.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), _address);
            mdns.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, BitConverter.ToInt32(_address.GetAddressBytes(), 0));
            Forever("cast", async () => { var c = await cast.AcceptTcpClientAsync(); _ = Task.Run(() => ServeAsync(c, cert)); });
            Forever("http", async () => Eureka(await http.GetContextAsync()));
            Forever("mdns", async () => await AnswerMdnsAsync(mdns, await mdns.ReceiveAsync()));
            _clock = new Timer(_ => Tick(), null, 500, 500);
        }

        static void Forever(string what, Func<Task> step) => Task.Run(async () =>
        {
            while (true)
                try { await step(); }
                catch (Exception ex) { Program.Log(what + ": " + ex.Message); }
        });

        // ---- mDNS: PTR, SRV, TXT and A for _googlecast._tcp, unicast to one-shot queries ----
        async Task AnswerMdnsAsync(UdpClient udp, UdpReceiveResult got)
        {
            var query = DnsPacket.Parse(got.Buffer);
            // Real Cast devices also announce themselves on the multicast group unprompted, as
            // mDNS responders do. This stub only replies to queries, and it ignores a query whose
            // loopback-ness differs from its own address.
            if (query.IsResponse || IPAddress.IsLoopback(got.RemoteEndPoint.Address) != IPAddress.IsLoopback(_address)) return;
            if (!query.Questions.Any(q => string.Equals(q.Key, ServiceType, StringComparison.OrdinalIgnoreCase) && (q.Value == DnsPacket.Ptr || q.Value == DnsPacket.Any))) return;
            bool oneShot = got.RemoteEndPoint.Port != 5353;
            var answer = new DnsPacket { Id = oneShot ? query.Id : (ushort)0, IsResponse = true };
            if (oneShot) answer.Questions.AddRange(query.Questions);
            string instance = "CastSpeaker-" + _id + "." + ServiceType, host = _id + ".local";
            answer.Records.Add(new DnsRecord { Name = ServiceType, Type = DnsPacket.Ptr, Target = instance });
            answer.Records.Add(new DnsRecord { Name = instance, Type = DnsPacket.Srv, Port = (ushort)_castPort, Target = host });
            // Apart from id, cd and fn, these TXT values are fixed here, whereas a real device
            // fills them from its own model and current state.
            answer.Records.Add(new DnsRecord { Name = instance, Type = DnsPacket.Txt, Texts = { "id=" + _id, "cd=" + _id.ToUpperInvariant(), "md=CastSpeaker", "fn=" + _name, "ve=05", "ca=2052", "st=0", "rs=" } });
            answer.Records.Add(new DnsRecord { Name = host, Type = DnsPacket.A, Address = _address });
            var bytes = answer.ToBytes();
            await udp.SendAsync(bytes, bytes.Length, oneShot ? got.RemoteEndPoint : new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));
            Program.Log("mdns: answered " + got.RemoteEndPoint);
        }

        // ---- HTTP: /setup/eureka_info ----
        void Eureka(HttpListenerContext ctx)
        {
            Program.Log("http: " + ctx.Request.Url.PathAndQuery + " from " + ctx.Request.RemoteEndPoint);
            using (var resp = ctx.Response)
            {
                // A real device serves more /setup/ paths than this. Here every other path gets
                // 404, and the query string is ignored, so the same fixed fields come back
                // whatever a caller asks for.
                if (ctx.Request.Url.AbsolutePath != "/setup/eureka_info") { resp.StatusCode = 404; return; }
                var info = new JsonObject
                {
                    ["name"] = _name, ["cast_build_revision"] = "1.56.500000", ["ssdp_udn"] = _id, ["version"] = 12,
                    ["device_info"] = new JsonObject { ["model_name"] = "CastSpeaker", ["manufacturer"] = "ZalreRio stand-in",
                        ["capabilities"] = new JsonObject { ["multizone_supported"] = false, ["audio_supported"] = true } },
                };
                var body = Encoding.UTF8.GetBytes(info.ToJsonString());
                resp.ContentType = "application/json";
                resp.OutputStream.Write(body, 0, body.Length);
            }
        }

        // ---- Cast v2 channel ----
        sealed class Peer
        {
            public Stream Stream;
            public readonly object WriteLock = new object();
            public readonly HashSet<string> Senders = new HashSet<string>();
            public void Send(string source, string destination, string ns, string json)
            {
                var frame = Frame(source, destination, ns, json);
                lock (WriteLock) { Stream.Write(frame, 0, frame.Length); Stream.Flush(); }
            }
        }

        async Task ServeAsync(TcpClient client, X509Certificate2 cert)
        {
            var peer = new Peer();
            try
            {
                var tls = new SslStream(client.GetStream());
                await tls.AuthenticateAsServerAsync(cert);
                peer.Stream = tls;
                lock (_gate) _peers.Add(peer);
                Program.Log("cast: " + client.Client.RemoteEndPoint + " connected");
                var head = new byte[4];
                while (await ReadAsync(tls, head))
                {
                    int len = head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3];
                    if (len < 0 || len > 64 * 1024) throw new InvalidDataException("frame length " + len);
                    var body = new byte[len];
                    if (!await ReadAsync(tls, body)) break;
                    Decode(body, out string source, out string destination, out string ns, out string payload);
                    try { Handle(peer, source, destination, ns, payload); }
                    catch (Exception ex) { Program.Log("cast: " + ns + " " + payload + " failed: " + ex.Message); }
                }
            }
            catch (Exception ex) { Program.Log("cast: connection ended: " + ex.Message); }
            finally
            {
                lock (_gate) _peers.Remove(peer);
                client.Close();
            }
        }

        static async Task<bool> ReadAsync(Stream s, byte[] into)
        {
            for (int at = 0; at < into.Length;)
            {
                int k = await s.ReadAsync(into, at, into.Length - at);
                if (k <= 0) return false;
                at += k;
            }
            return true;
        }

        void Handle(Peer peer, string source, string destination, string ns, string payload)
        {
            var msg = JsonNode.Parse(payload) as JsonObject ?? new JsonObject();
            string type = (string)msg["type"];
            int requestId = (int?)msg["requestId"] ?? 0;
            void Reply(JsonObject answer) { answer["requestId"] = requestId; peer.Send(destination, source, ns, answer.ToJsonString()); }
            if (ns == Heartbeat) { if (type == "PING") peer.Send(destination, source, ns, "{\"type\":\"PONG\"}"); return; }
            if (ns == Connection)
            {
                lock (_gate) { if (type == "CONNECT") peer.Senders.Add(source); else if (type == "CLOSE") peer.Senders.Remove(source); }
                return;
            }
            // Real devices also answer sender challenges in the device-authentication namespace.
            // This stub has no branch for it, so such a request reaches the namespace check below
            // and returns unanswered.
            Program.Log("cast: " + ns.Substring(ns.LastIndexOf('.') + 1) + " " + type + " from " + source);
            lock (_gate)
            {
                if (ns == Receiver)
                {
                    if (type == "LAUNCH")
                    {
                        StopMediaLocked();
                        // A real device starts the app named by appId, or answers LAUNCH_ERROR for
                        // one it cannot run. This stub accepts any appId and only records it, with
                        // a fresh session and transport id.
                        _appId = (string)msg["appId"]; _sessionId = Guid.NewGuid().ToString(); _transportId = "web-" + ++_transports;
                    }
                    else if (type == "STOP") { StopMediaLocked(); _appId = _sessionId = _transportId = null; }
                    else if (type == "SET_VOLUME") SetVolumeLocked(msg["volume"] as JsonObject);
                    else if (type != "GET_STATUS") { Reply(new JsonObject { ["type"] = "INVALID_REQUEST", ["reason"] = "INVALID_COMMAND" }); return; }
                    var status = ReceiverStatusLocked();
                    Reply(status);
                    if (type != "GET_STATUS") Broadcast(Receiver, "receiver-0", status, peer);
                    return;
                }
                if (ns != Media || destination != _transportId) return;
                Task<bool> loading = null;
                switch (type)
                {
                    case "LOAD":
                        LoadLocked(new JsonArray(new JsonObject { ["media"] = msg["media"]?.DeepClone(), ["autoplay"] = msg["autoplay"]?.DeepClone() ?? true }), 0, msg);
                        loading = StartItemLocked(0, (double?)msg["currentTime"] ?? 0);
                        break;
                    case "QUEUE_LOAD":
                        int start = (int?)msg["startIndex"] ?? 0;
                        LoadLocked(msg["items"] as JsonArray ?? new JsonArray(), start, msg);
                        loading = StartItemLocked(start, (double?)msg["currentTime"] ?? 0);
                        break;
                    case "QUEUE_INSERT":
                        int at = IndexOfLocked((int?)msg["insertBefore"] ?? 0);
                        var added = Stamp(msg["items"] as JsonArray);
                        _items.InsertRange(at < 0 ? _items.Count : at, added);
                        if (at >= 0 && at <= _current) _current += added.Count;
                        if (msg["currentItemIndex"] != null) StartItemLocked((at < 0 ? _items.Count - added.Count : at) + (int)msg["currentItemIndex"], (double?)msg["currentTime"] ?? 0);
                        else if (msg["currentItemId"] != null) StartItemLocked(IndexOfLocked((int)msg["currentItemId"]), (double?)msg["currentTime"] ?? 0);
                        break;
                    case "QUEUE_UPDATE":
                        foreach (var item in (msg["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        {
                            int i = IndexOfLocked((int?)item["itemId"] ?? 0);
                            if (i >= 0) foreach (var p in item.ToList()) _items[i][p.Key] = p.Value?.DeepClone();
                        }
                        if (msg["repeatMode"] != null) _repeatMode = (string)msg["repeatMode"];
                        if (msg["currentItemId"] != null) StartItemLocked(IndexOfLocked((int)msg["currentItemId"]), (double?)msg["currentTime"] ?? 0);
                        else if (msg["jump"] != null) StartItemLocked(_current + (int)msg["jump"], (double?)msg["currentTime"] ?? 0);
                        else if (msg["currentTime"] != null) SeekLocked((double)msg["currentTime"]);
                        break;
                    case "QUEUE_REMOVE":
                        var gone = new HashSet<int>((msg["itemIds"] as JsonArray ?? new JsonArray()).Select(n => (int)n));
                        int currentId = _current >= 0 && _current < _items.Count ? (int)_items[_current]["itemId"] : 0;
                        _items.RemoveAll(i => gone.Contains((int)i["itemId"]));
                        if (gone.Contains(currentId)) StartItemLocked(_current, 0);
                        else _current = IndexOfLocked(currentId);
                        break;
                    case "QUEUE_GET_ITEM_IDS":
                        Reply(new JsonObject { ["type"] = "QUEUE_ITEM_IDS", ["mediaSessionId"] = _mediaSessionId, ["itemIds"] = new JsonArray(_items.Select(i => i["itemId"].DeepClone()).ToArray()) });
                        return;
                    case "QUEUE_GET_ITEMS":
                        var wanted = new HashSet<int>((msg["itemIds"] as JsonArray ?? new JsonArray()).Select(n => (int)n));
                        Reply(new JsonObject { ["type"] = "QUEUE_ITEMS", ["mediaSessionId"] = _mediaSessionId, ["items"] = new JsonArray(_items.Where(i => wanted.Contains((int)i["itemId"])).Select(i => i.DeepClone()).ToArray()) });
                        return;
                    case "PLAY": if (_playerState == "PAUSED") { _since = DateTime.UtcNow; _playerState = "PLAYING"; } break;
                    case "PAUSE": if (_playerState == "PLAYING" || _playerState == "BUFFERING") { _position = PositionLocked(); _playerState = "PAUSED"; } break;
                    case "SEEK":
                        SeekLocked((double?)msg["currentTime"] ?? PositionLocked());
                        if ((string)msg["resumeState"] == "PLAYBACK_PAUSE") _playerState = "PAUSED";
                        else if ((string)msg["resumeState"] == "PLAYBACK_START" && _current >= 0) _playerState = "PLAYING";
                        break;
                    case "STOP": StopMediaLocked(); _idleReason = "CANCELLED"; break;
                    case "SET_VOLUME": SetVolumeLocked(msg["volume"] as JsonObject); break;
                    case "GET_STATUS": break;
                    default: Reply(new JsonObject { ["type"] = "INVALID_REQUEST", ["reason"] = "INVALID_COMMAND" }); return;
                }
                if (loading == null)
                {
                    var status = MediaStatusLocked();
                    Reply(status);
                    if (type != "GET_STATUS") Broadcast(Media, _transportId, status, peer);
                    return;
                }
                // A LOAD is answered once its media URL answered (MEDIA_STATUS) or failed (LOAD_FAILED).
                loading.ContinueWith(t =>
                {
                    lock (_gate) Reply(t.Result ? MediaStatusLocked() : new JsonObject { ["type"] = "LOAD_FAILED" });
                });
            }
        }

        void LoadLocked(JsonArray items, int start, JsonObject msg)
        {
            _items.Clear();
            _items.AddRange(Stamp(items));
            _mediaSessionId++;
            _repeatMode = (string)msg["repeatMode"] ?? "REPEAT_OFF";
            _idleReason = null;
        }

        List<JsonObject> Stamp(JsonArray items)
        {
            var list = new List<JsonObject>();
            foreach (var item in (items ?? new JsonArray()).OfType<JsonObject>())
            {
                var copy = (JsonObject)item.DeepClone();
                copy["itemId"] = _nextItemId++;
                list.Add(copy);
            }
            return list;
        }

        int IndexOfLocked(int itemId) => _items.FindIndex(i => (int)i["itemId"] == itemId);

        // Makes the item at index current and starts fetching its URL; the task says whether the URL answered.
        Task<bool> StartItemLocked(int index, double startTime)
        {
            _fetch?.Cancel();
            _fetch = null;
            if (index < 0 || index >= _items.Count) { _current = -1; _playerState = "IDLE"; _idleReason = "FINISHED"; return Task.FromResult(false); }
            _current = index;
            _position = startTime;
            _since = DateTime.UtcNow;
            _idleReason = null;
            _playerState = (bool?)_items[index]["autoplay"] == false ? "PAUSED" : "PLAYING";
            _fetch = new CancellationTokenSource();
            return FetchAsync((int)_items[index]["itemId"], (string)_items[index]["media"]?["contentId"], _fetch.Token);
        }

        async Task<bool> FetchAsync(int itemId, string url, CancellationToken ct)
        {
            try
            {
                using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    resp.EnsureSuccessStatusCode();
                    Program.Log("media: item " + itemId + " " + url + " answered " + (int)resp.StatusCode + " " + resp.Content.Headers.ContentType);
                    _ = Task.Run(async () =>
                    {
                        try { using (var body = await resp.Content.ReadAsStreamAsync()) await body.CopyToAsync(Stream.Null, 81920, ct); }
                        catch (Exception) { }
                    });
                    await Task.Yield();
                    return true;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Program.Log("media: item " + itemId + " " + url + " failed: " + ex.Message);
                lock (_gate)
                    if (_current >= 0 && _current < _items.Count && (int)_items[_current]["itemId"] == itemId)
                    {
                        _playerState = "IDLE"; _idleReason = "ERROR"; _current = -1;
                        Broadcast(Media, _transportId, MediaStatusLocked(), null);
                    }
                return false;
            }
            catch (Exception) { return false; }
        }

        // The clock: a playing item that reached its duration gives way to the next one.
        void Tick()
        {
            lock (_gate)
            {
                if (_playerState != "PLAYING" || _current < 0) return;
                // With no sound to play, an item ends only by its sender-given media.duration. One
                // without a duration stays PLAYING until a command moves on, where a real device
                // would end it when the stream ends.
                double? duration = (double?)_items[_current]["media"]?["duration"];
                if (duration == null || PositionLocked() < duration) return;
                int next = _repeatMode == "REPEAT_SINGLE" ? _current : _current + 1;
                if (next >= _items.Count && _repeatMode == "REPEAT_ALL") next = 0;
                StartItemLocked(next, 0);
                Broadcast(Media, _transportId, MediaStatusLocked(), null);
            }
        }

        double PositionLocked() => _playerState == "PLAYING" ? _position + (DateTime.UtcNow - _since).TotalSeconds : _position;

        void SeekLocked(double seconds) { _position = Math.Max(0, seconds); _since = DateTime.UtcNow; }

        void StopMediaLocked()
        {
            _fetch?.Cancel();
            _items.Clear();
            _current = -1;
            _playerState = "IDLE";
        }

        void SetVolumeLocked(JsonObject volume)
        {
            if (volume?["level"] != null) _volume = Math.Max(0, Math.Min(1, (double)volume["level"]));
            if (volume?["muted"] != null) _muted = (bool)volume["muted"];
        }

        JsonObject Volume() => new JsonObject { ["level"] = _volume, ["muted"] = _muted, ["controlType"] = "attenuation", ["stepInterval"] = 0.05 };

        JsonObject ReceiverStatusLocked()
        {
            var apps = new JsonArray();
            // Every launched app is reported with the Default Media Receiver's name and a fixed
            // status text, whatever its appId, unlike a real device, which reports the running
            // app's own.
            if (_appId != null)
                apps.Add(new JsonObject
                {
                    ["appId"] = _appId, ["displayName"] = "Default Media Receiver", ["sessionId"] = _sessionId, ["transportId"] = _transportId,
                    ["statusText"] = "Ready To Cast", ["isIdleScreen"] = false,
                    ["namespaces"] = new JsonArray(new JsonObject { ["name"] = Media }, new JsonObject { ["name"] = "urn:x-cast:com.google.cast.cac" }),
                });
            return new JsonObject { ["type"] = "RECEIVER_STATUS", ["status"] = new JsonObject { ["applications"] = apps, ["volume"] = Volume() } };
        }

        JsonObject MediaStatusLocked()
        {
            var list = new JsonArray();
            if (_mediaSessionId > 0 && (_current >= 0 || _idleReason != null))
            {
                var s = new JsonObject
                {
                    ["mediaSessionId"] = _mediaSessionId, ["playbackRate"] = 1, ["playerState"] = _playerState, ["currentTime"] = Math.Round(PositionLocked(), 3),
                    ["supportedMediaCommands"] = 12303, ["volume"] = new JsonObject { ["level"] = _volume, ["muted"] = _muted }, ["repeatMode"] = _repeatMode,
                    ["items"] = new JsonArray(_items.Select(i => i.DeepClone()).ToArray()),
                };
                if (_current >= 0) { s["currentItemId"] = _items[_current]["itemId"].DeepClone(); s["media"] = _items[_current]["media"]?.DeepClone(); }
                if (_idleReason != null) s["idleReason"] = _idleReason;
                list.Add(s);
            }
            return new JsonObject { ["type"] = "MEDIA_STATUS", ["status"] = list };
        }

        // Unsolicited status (requestId 0) to every other connection.
        void Broadcast(string ns, string source, JsonObject status, Peer except)
        {
            var copy = (JsonObject)status.DeepClone();
            copy["requestId"] = 0;
            foreach (var p in _peers.Where(p => p != except && p.Senders.Count > 0))
                try { p.Send(source, "*", ns, copy.ToJsonString()); } catch (Exception ex) { Program.Log("cast: status push failed: " + ex.Message); }
        }

        // ---- CastMessage frames: the protobuf fields hand-encoded, as PRIVIVIK's codec does ----
        static byte[] Frame(string source, string destination, string ns, string payload)
        {
            var s = new MemoryStream();
            s.Write(new byte[] { 0, 0, 0, 0, 0x08, 0 }, 0, 6);                   // length placeholder; protocol_version = 0
            Str(s, 2, source); Str(s, 3, destination); Str(s, 4, ns);
            s.WriteByte(5 << 3); s.WriteByte(0);                                 // payload_type = STRING
            Str(s, 6, payload);
            var frame = s.ToArray();
            int len = frame.Length - 4;
            frame[0] = (byte)(len >> 24); frame[1] = (byte)(len >> 16); frame[2] = (byte)(len >> 8); frame[3] = (byte)len;
            return frame;
        }

        static void Str(Stream s, int field, string value)
        {
            var b = Encoding.UTF8.GetBytes(value ?? "");
            Varint(s, (ulong)(field << 3 | 2)); Varint(s, (ulong)b.Length);
            s.Write(b, 0, b.Length);
        }

        static void Varint(Stream s, ulong v)
        {
            for (; v >= 0x80; v >>= 7) s.WriteByte((byte)(v | 0x80));
            s.WriteByte((byte)v);
        }

        static void Decode(byte[] b, out string source, out string destination, out string ns, out string payload)
        {
            source = destination = ns = payload = null;
            for (int i = 0; i < b.Length;)
            {
                ulong tag = ReadVarint(b, ref i);
                if ((tag & 7) == 0) { ReadVarint(b, ref i); continue; }
                if ((tag & 7) != 2) throw new InvalidDataException("protobuf wire type " + (tag & 7));
                int n = (int)ReadVarint(b, ref i);
                if (n < 0 || n > b.Length - i) throw new InvalidDataException("field runs past the frame");
                string v = Encoding.UTF8.GetString(b, i, n);
                i += n;
                switch (tag >> 3) { case 2: source = v; break; case 3: destination = v; break; case 4: ns = v; break; case 6: payload = v; break; }
            }
        }

        static ulong ReadVarint(byte[] b, ref int i)
        {
            ulong v = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (i >= b.Length) throw new InvalidDataException("truncated varint");
                byte c = b[i++];
                v |= (ulong)(c & 0x7F) << shift;
                if ((c & 0x80) == 0) return v;
            }
        }

        // ---- a self-signed RSA certificate, DER written by hand (Mono lacks CertificateRequest) ----
        X509Certificate2 MakeCertificate()
        {
            var rsa = new RSACryptoServiceProvider(2048);
            var key = rsa.ExportParameters(false);
            byte[] sha256Rsa = Der(0x30, Der(6, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x0b), new byte[] { 5, 0 });
            byte[] name = Der(0x30, Der(0x31, Der(0x30, Der(6, 0x55, 4, 3), Der(0x0c, Encoding.UTF8.GetBytes(_id)))));
            byte[] Time(DateTime t) => Der(0x17, Encoding.ASCII.GetBytes(t.ToString("yyMMddHHmmss") + "Z"));
            byte[] spki = Der(0x30, Der(0x30, Der(6, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01), new byte[] { 5, 0 }),
                Der(3, new byte[] { 0 }, Der(0x30, Int(key.Modulus), Int(key.Exponent))));
            byte[] tbs = Der(0x30, Der(0xa0, Int(new byte[] { 2 })), Int(Guid.NewGuid().ToByteArray().Take(8).Select((b, i) => i == 0 ? (byte)(b & 0x7F | 1) : b).ToArray()), sha256Rsa, name,
                Der(0x30, Time(DateTime.UtcNow.AddDays(-1)), Time(DateTime.UtcNow.AddYears(1))), name, spki);
            byte[] der = Der(0x30, tbs, sha256Rsa, Der(3, new byte[] { 0 }, rsa.SignData(tbs, "SHA256")));
            return new X509Certificate2(der).CopyWithPrivateKey(rsa);
        }

        static byte[] Der(int tag, params byte[] content) => Der(tag, new[] { content });

        static byte[] Der(int tag, params byte[][] parts)
        {
            var body = parts.SelectMany(p => p).ToArray();
            var o = new MemoryStream();
            o.WriteByte((byte)tag);
            if (body.Length < 0x80) o.WriteByte((byte)body.Length);
            else if (body.Length < 0x100) { o.WriteByte(0x81); o.WriteByte((byte)body.Length); }
            else { o.WriteByte(0x82); o.WriteByte((byte)(body.Length >> 8)); o.WriteByte((byte)body.Length); }
            o.Write(body, 0, body.Length);
            return o.ToArray();
        }

        static byte[] Int(byte[] v) => (v[0] & 0x80) != 0 ? Der(2, new[] { new byte[] { 0 }, v }) : Der(2, new[] { v });
    }
}

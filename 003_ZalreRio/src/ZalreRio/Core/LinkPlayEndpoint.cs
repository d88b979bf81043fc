using System;
// The LinkPlay network transport: one stereo speaker driven over its own HTTPS API.
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>An endpoint on the LinkPlay platform, reached the only way that exists:
    /// an HTTPS <c>httpapi.asp</c> API served by the device itself.</summary>
    public class LinkPlayEndpoint : INetworkEndpoint
    {
        /// <summary>
        /// One client for every endpoint, so all speakers share its connection pool and the
        /// 3-second Timeout caps each request from any of them.
        /// </summary>
        private static readonly HttpClient _http = CreateClient();
        private static readonly Logger _log = HubLogger.GetLogger("LinkPlay");

        public string Id { get; }

        /// <summary>The speaker's own name. Free-form on the wire and the
        /// label the owner gave the device, so the endpoint record prefers it.</summary>
        public string Name { get; set; }

        /// <summary>The platform's internal project code, e.g. "INVOKE_FUSION_IOT". Never shown.</summary>
        public string Model { get; set; }

        public string Type => "LinkPlay";
        public string IPAddress { get; }

        public LinkPlayEndpoint(string id, string ip, string name = null)
        {
            Id = id;
            IPAddress = ip;
            Name = name;
        }

        private static HttpClient CreateClient()
        {
            var handler = new HttpClientHandler();

            // This speaker's certificate is issued to its own api.linkplay.com name and answered for
            // by address, so any name or chain check refuses the connection outright. The handler
            // either runs this callback or returns a successful response — there is no middle ground,
            // which is why leaving this out fails every single request in under a millisecond no
            // matter how the timeout is sized. Platforms without custom validation throw on the
            // assignment instead, and take the default check: nothing here is reachable on those.
            try
            {
                handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
            }
            catch (PlatformNotSupportedException) { }

            // Through the same timed wrapper the resolvers use, so a request that stalls is named with
            // how long it actually took rather than surfacing as a bare timeout.
            return new HttpClient(new TimedHttpHandler(LogRequest, 2000, handler))
            {
                Timeout = TimeSpan.FromSeconds(3)
            };
        }

        /// <summary>
        /// Requests the wrapper flags as slow go to Info and the rest to Debug, so routine polling
        /// stays out of the normal log.
        /// </summary>
        private static void LogRequest(bool slow, string line)
        {
            if (slow) _log.Info(line); else _log.Debug(line);
        }

        /// <summary>
        /// Sends one command and returns the body. <c>null</c> when the request could not be made or
        /// when the device refused it at the protocol level — the caller does not need to tell those
        /// apart, and must not have to reach for <c>HttpRequestException</c> to do so.
        /// </summary>
        private async Task<string> SendAsync(string command)
        {
            // The URL comes from LinkPlayWire so the command encoding can be tested without a
            // network.
            string url = LinkPlayWire.CommandUrl(IPAddress, command);
            _log.Debug("GET " + url);

            // The body is read before the response leaves the using block: pulling the status in a
            // continuation after disposal reads a disposed stream.
            using HttpResponseMessage response = await _http.GetAsync(url).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // A failing status yields null and its body is dropped. Timeouts and refused
            // connections are not turned into null here: they throw out of GetAsync, and each
            // public caller's catch turns them into false.
            if (!response.IsSuccessStatusCode)
            {
                _log.Warn($"{command}: HTTP {(int)response.StatusCode}");
                return null;
            }

            return body;
        }

        /// <summary>
        /// Reads <c>getPlayerStatus</c>, the only query the API offers that returns anything.
        /// Returns <c>ok == false</c> when the request or the parse failed.
        /// </summary>
        private async Task<(bool ok, int volume, bool muted, string mode)> ReadStatusAsync()
        {
            // Catches everything, cancellation included, so a status read never throws; every
            // failure comes back as (false, 0, false, null).
            try
            {
                string body = await SendAsync("getPlayerStatus").ConfigureAwait(false);
                if (body == null)
                    return (false, 0, false, null);

                // A body carrying any one of the three fields counts as parsed. Absent fields keep
                // 0, false and null, so a reply without "vol" reads as volume 0.
                if (!LinkPlayWire.TryParseStatus(body, out int volume, out bool muted, out string mode))
                {
                    _log.Warn("getPlayerStatus did not parse");
                    return (false, 0, false, null);
                }

                return (true, volume, muted, mode);
            }
            catch (Exception ex)
            {
                _log.Warn($"getPlayerStatus failed: {ex.Message}");
                return (false, 0, false, null);
            }
        }

        public async Task<(int volume, bool isMuted)> GetVolumeAsync()
        {
            (bool ok, int volume, bool muted, _) = await ReadStatusAsync().ConfigureAwait(false);
            // -1 cannot be a real reading, since parsed volumes are clamped to 0..100.
            if (!ok)
                return (-1, false);

            _log.Debug($"Volume: {volume}, Muted: {muted}");
            return (volume, muted);
        }

        public async Task<bool> SetVolumeAsync(int volume)
        {
            // Clamped before sending so the read-back is compared with what was actually sent:
            // SetVolume(150) sends 100 and expects 100.
            int target = LinkPlayWire.Clamp(volume);

            try
            {
                // The API answers a command it did not act on the same way it answers one it did,
                // so the ack only says the device understood; the read-back is what says it obeyed.
                if (await SendAsync($"setPlayerCmd:vol:{target}").ConfigureAwait(false) == null)
                    return false;

                var (ok, actual, _, _) = await ReadStatusAsync().ConfigureAwait(false);
                if (!ok)
                    return false;

                // A status without "vol" reads as 0 here, so this fails unless the target was 0.
                if (actual != target)
                {
                    _log.Warn($"SetVolume({target}) acknowledged but device reports {actual} — this model does not round-trip exactly");
                    return false;
                }

                _log.Info($"Volume set to {actual}");
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn($"SetVolume({target}) failed: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> SetMuteAsync(bool mute)
        {
            try
            {
                // The wire form is 1 for muted and 0 for unmuted.
                if (await SendAsync($"setPlayerCmd:mute:{(mute ? 1 : 0)}").ConfigureAwait(false) == null)
                    return false;

                var (ok, _, muted, _) = await ReadStatusAsync().ConfigureAwait(false);
                if (!ok)
                    return false;

                // A status without "mute" reads as false, so SetMute(false) passes against such a
                // reply.
                if (muted != mute)
                {
                    _log.Warn($"SetMute({mute}) acknowledged but device reports {muted}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.Warn($"SetMute({mute}) failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The device's own input set. It cannot be asked, so it is the fixed table in
        /// <see cref="LinkPlayWire.Sources"/>. Which of them is current comes from
        /// <c>getPlayerStatus</c>.
        /// </summary>
        public async Task<List<EndpointSource>> GetSourcesAsync()
        {
            // Sources() builds a fresh list on every call, so setting Active below touches no
            // shared state.
            var sources = new List<EndpointSource>(LinkPlayWire.Sources());

            var (ok, _, _, mode) = await ReadStatusAsync().ConfigureAwait(false);
            // If the status read fails or the mode has no mapping, every entry keeps the Active
            // value it was built with.
            if (ok)
            {
                string active = LinkPlayWire.SourceIdForMode(mode);
                if (active != null)
                {
                    // Ids in the table are distinct, so at most one entry ends up active.
                    foreach (var source in sources)
                        source.Active = string.Equals(source.SourceId, active, StringComparison.OrdinalIgnoreCase);
                }
            }

            return sources;
        }

        /// <summary>
        /// Selects an input, then reads the status back to confirm the device moved.
        /// </summary>
        public async Task<bool> SetSourceAsync(string sourceId)
        {
            // The check ignores case, so "WIFI" passes and is sent exactly as given; the later
            // comparison ignores case too.
            if (!LinkPlayWire.IsKnownSource(sourceId))
            {
                _log.Warn($"SetSource refused: '{sourceId}' is not a LinkPlay input");
                return false;
            }

            try
            {
                if (await SendAsync($"setPlayerCmd:switchmode:{sourceId}").ConfigureAwait(false) == null)
                    return false;

                var (ok, _, _, mode) = await ReadStatusAsync().ConfigureAwait(false);
                if (!ok)
                    return false;

                // An unmapped mode gives null, which never equals a known id, so the switch is
                // reported as failed.
                string actual = LinkPlayWire.SourceIdForMode(mode);
                if (!string.Equals(actual, sourceId, StringComparison.OrdinalIgnoreCase))
                {
                    _log.Warn($"SetSource({sourceId}) acknowledged but device is on '{actual ?? mode}'");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.Warn($"SetSource({sourceId}) failed: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> IsReachableAsync()
        {
            try
            {
                // getStatusEx is the probe: an HTTP answer whose body yields neither a name nor a
                // model counts as unreachable.
                string body = await SendAsync("getStatusEx").ConfigureAwait(false);
                if (body == null) return false;

                if (LinkPlayWire.TryParseIdentity(body, out string name, out string model))
                {
                    // The identity endpoint knows both, so it fills in whichever the caller
                    // discovered without them rather than asking twice.
                    if (string.IsNullOrEmpty(Name)) Name = name;
                    // Only blanks are filled, so a name passed to the constructor is never
                    // overwritten by the device's.
                    if (string.IsNullOrEmpty(Model)) Model = model;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _log.Debug($"IsReachable: {ex.Message}");
                return false;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using PRIVIVIK;

namespace ZalreRio.Core
{
    /// <summary>
    /// A StreamSDK network device. See <see cref="StreamSdkWire"/> for the hosts, layouts
    /// and paths used.
    /// </summary>
    public class StreamSdkEndpoint : INetworkEndpoint
    {
        /// <summary>
        /// One shared client for every device. Lines the handler flags as slow are logged at Info
        /// and the rest at Debug.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient(
            new TimedHttpHandler((slow, line) => { if (slow) _log.Info(line); else _log.Debug(line); },
                2000, null))
        {
            // A hung device must not pin a volume poll.
            Timeout = TimeSpan.FromSeconds(3)
        };

        /// <summary>
        /// The handler lambda above reads _log only when a request completes, after static
        /// initialization, so the declaration order does not matter.
        /// </summary>
        private static readonly Logger _log = HubLogger.GetLogger("StreamSDK");

        public string Id { get; }
        public string Name { get; set; }
        public string Model { get; set; }
        public string Type => "StreamSDK";
        public string IPAddress { get; }

        public StreamSdkEndpoint(string id, string ip, string name = null)
        {
            Id = id;
            IPAddress = ip;
            Name = name;
        }

        /// <summary>
        /// One documented data read. <c>null</c> on a non-2xx answer — the caller decides what
        /// absent means, which is not the same everywhere (a failed volume write must not
        /// pretend to be a zero volume).
        /// </summary>
        private async Task<string> GetDataAsync(string path, string roles = "value")
        {
            string url = StreamSdkWire.GetDataUrl(IPAddress, path, roles);
            _log.Debug("GET " + url);
            using (HttpResponseMessage response = await _http.GetAsync(url).ConfigureAwait(false))
            {
                // Read before the status check so a failure log can include the body.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) { LogHttpFailure(path, response, body); return null; }
                return body;
            }
        }

        /// <summary>
        /// One documented, reversible write. The never-write set is enforced HERE, immediately
        /// before the request leaves the process — the single chokepoint for every write.
        /// </summary>
        private async Task<bool> PostAsync(string path, string body)
        {
            // A forbidden path returns false without any request being sent.
            if (StreamSdkWire.IsForbidden(path)) { _log.Warn("Refused write to " + path + " — never-write path"); return false; }
            string url = StreamSdkWire.SetDataUrl(IPAddress);
            _log.Info("POST " + url + " — " + path);
            using (StringContent content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _http.PostAsync(url, content).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // The body is only read when it will be logged.
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    LogHttpFailure(path, response, responseBody);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Names an authentication rejection instead of reporting it as a bare status code.
        /// Nothing in the app performs the credential exchange, and it stores no password.
        /// </summary>
        private void LogHttpFailure(string path, HttpResponseMessage response, string body)
        {
            int code = (int)response.StatusCode;
            if (code == 401)
            {
                string challenge = response.Headers.WwwAuthenticate?.ToString();
                _log.Warn($"{path}: HTTP 401 — device requires authentication ({challenge ?? "no challenge header"}). ZalreRio stores no credentials.");
                return;
            }
            // Response bodies are cut to 120 characters in the log.
            _log.Warn($"{path}: HTTP {code} {Truncate(body, 120)}");
        }

        private static string Truncate(string s, int max) =>
            s == null ? "" : (s.Length <= max ? s : s.Substring(0, max));

        /// <summary>
        /// Volume plus mute. <c>(-1, false)</c> when the device did not answer with a volume.
        /// </summary>
        public async Task<(int volume, bool muted)> GetVolumeAsync()
        {
            try
            {
                string raw = await GetDataAsync("player:volume").ConfigureAwait(false);
                // -1 marks "no answer", which is distinct from a real volume of 0.
                if (raw == null) return (-1, false);
                if (!StreamSdkWire.TryReadInt(raw, out int volume)) { _log.Warn("volume did not parse"); return (-1, false); }

                // A missing or unparsable mute reading does not discard a good volume; muted then
                // stays false.
                bool muted = false;
                string mute = await GetDataAsync("settings:/mediaPlayer/mute").ConfigureAwait(false);
                if (mute != null && !StreamSdkWire.TryReadBool(mute, out muted)) _log.Warn("mute did not parse");

                _log.Debug($"Volume: {volume}, Muted: {muted}");
                // The logged value is the raw reading; the returned value is clamped.
                return (StreamSdkWire.Clamp(volume), muted);
            }
            catch (Exception ex)
            {
                _log.Warn("GetVolume failed: " + ex.Message);
                return (-1, false);
            }
        }

        public async Task<bool> SetVolumeAsync(int volume)
        {
            // Clamped first, so the value sent and the value logged on failure are the same.
            int target = StreamSdkWire.Clamp(volume);
            try
            {
                string body = StreamSdkWire.SetValueBody("player:volume", "i32_", target);
                return await PostAsync("player:volume", body).ConfigureAwait(false);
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
                string body = StreamSdkWire.SetValueBody("settings:/mediaPlayer/mute", "bool_", mute);
                return await PostAsync("settings:/mediaPlayer/mute", body).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Warn($"SetMute({mute}) failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The documented input list; no device query.
        /// </summary>
        public Task<List<EndpointSource>> GetSourcesAsync() =>
            Task.FromResult(new List<EndpointSource>(StreamSdkWire.Sources()));

        public async Task<bool> SetSourceAsync(string sourceId)
        {
            // null is refused before the lookup. Only keys in the input table are accepted.
            if (sourceId == null || !StreamSdkWire.Inputs.TryGetValue(sourceId, out string path))
            { _log.Warn($"SetSource refused: '{sourceId}' is not a StreamSDK input"); return false; }
            try
            {
                return await PostAsync(path, StreamSdkWire.ActivateBody(path)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Warn($"SetSource({sourceId}) failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads the product name rather than just proving a socket exists; a device that
        /// answers with one is reachable and supplies the model if none is set.
        /// </summary>
        public async Task<bool> IsReachableAsync()
        {
            try
            {
                string raw = await GetDataAsync("settings:/system/productName").ConfigureAwait(false);
                if (raw == null) return false;
                // An empty product name counts as unreachable.
                if (StreamSdkWire.TryReadString(raw, out string name) && !string.IsNullOrEmpty(name))
                {
                    // A model name that is already set is never overwritten.
                    if (string.IsNullOrEmpty(Model)) Model = name;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _log.Debug("IsReachable: " + ex.Message);
                return false;
            }
        }
    }
}

/*
 * Fetches per-track audio features from a metadata server over synchronous HTTP, reports the
 * server's health and coverage, and pushes the set of owned keys that the server filters batch
 * results against. Each public method builds a path or a JSON body and sends it through
 * HttpGet/HttpPost, either directly or through the single-retry wrappers. It parses the reply with
 * JsonDocument, and matched entries become MoodFeatureResult objects through
 * ParseFeatureFromElement. Network and parse failures in the public methods become null, -1, false
 * or an empty or partial dictionary, so callers check return values instead of catching
 * exceptions. The shared _available flag is written by CheckHealth and by the retry wrappers, so
 * IsAvailable reflects whichever of those calls last changed it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using NLog;

namespace ZalreRio.Core
{
    /// <summary>
    /// Response from the metadata server's GET /meta/features endpoint.
    /// </summary>
    internal class MoodFeatureResult
    {
        /// <summary>
        /// Confidence and MatchType are read from the top level of a matched response entry; every
        /// other field is read from that entry's nested "features" object.
        /// </summary>
        public double Confidence;
        public string MatchType;

        // Mood
        public string Key;
        /// <summary>
        /// The core scalars are non-nullable and become 0.0 when the property is missing, so an
        /// absent value cannot be told apart from a real zero; the extended metrics further down
        /// are nullable instead.
        /// </summary>
        public double SpectralCentroid;
        public double SpectralFlux;
        public double Loudness;
        public double Danceability;
        public double Bpm;
        public string Mode;
        public double OnsetRate;
        public double ZeroCrossingRate;
        public double SpectralRms;
        public double SpectralFlatness;
        public double Dissonance;
        public double PitchSalience;
        public double ChordsChangesRate;
        /// <summary>
        /// Null when "mfcc" is absent or arrives as a string that does not deserialize to a double
        /// array; otherwise holds the parsed values in server order.
        /// </summary>
        public double[] Mfcc;

        // Dynamic Range
        public double? DynamicRange;
        /// <summary>
        /// Set only when DynamicRange was parsed; falls back to a fixed default label when the
        /// server omits the source.
        /// </summary>
        public string DynamicRangeSource;

        // Volume
        public double? LoudnessMomentary;
        public double? LoudnessShortTerm;
        /// <summary>
        /// Every nullable metric from here down stays null when its property is missing, so older
        /// server rows without extended metrics still produce a result.
        /// </summary>
        public double? ReplayGain;

        // Silence
        public double? SilenceRate20dB;
        public double? SilenceRate30dB;
        public double? SilenceRate60dB;

        // Spectral Extended
        public double? SpectralRolloff;
        public double? SpectralComplexity;
        public double? SpectralEntropy;
        public double? SpectralKurtosis;
        public double? SpectralSkewness;
        public double? SpectralSpread;
        public double? SpectralStrongPeak;
        public double? SpectralDecrease;
        public double? SpectralEnergy;
        public double? SpectralEnergyLow;
        public double? SpectralEnergyMidLow;
        public double? SpectralEnergyMidHigh;
        public double? SpectralEnergyHigh;
        public double? Hfc;

        // Perceptual Bands
        public double? BarkCrest;
        public double? BarkFlatness;
        public double? BarkKurtosis;
        public double? BarkSkewness;
        public double? BarkSpread;
        public double? ErbCrest;
        public double? ErbFlatness;
        public double? ErbKurtosis;
        public double? ErbSkewness;
        public double? ErbSpread;
        public double? MelCrest;
        public double? MelFlatness;
        public double? MelKurtosis;
        public double? MelSkewness;
        public double? MelSpread;

        // Beats
        public double? BeatsLoudness;

        // Chords Extended
        public double? ChordsStrength;

        // Pitch Extended
        public double? HpcpCrest;
        public double? HpcpEntropy;
    }

    /// <summary>
    /// A single batch lookup entry: path plus the metadata used for fallback matching.
    /// </summary>
    internal sealed class MetaBatchQuery
    {
        /// <summary>
        /// Path becomes the key of the result dictionary in the batch lookup; entries with a null
        /// or empty Path are sent to the server but never stored in the results.
        /// </summary>
        public string Path;
        public string AudioMd5;
        public string Artist;
        public string Title;
        public string Album;
        /// <summary>
        /// Always serialized as a JSON number, so an unset Duration is sent as 0 rather than
        /// omitted.
        /// </summary>
        public double Duration;
    }

    /// <summary>
    /// HTTP client for the metadata server. Graceful failure throughout:
    /// all methods catch exceptions and return null/0 rather than propagating.
    /// Uses synchronous HttpWebRequest.
    /// </summary>
    internal class MetaServerClient
    {
        /// <summary>
        /// Network failures are logged at Debug and unexpected exceptions at Warn throughout, so a
        /// server that is simply down does not flood warnings.
        /// </summary>
        private static readonly Logger _logger = HubLogger.GetLogger("MetaClient");
        /// <summary>
        /// Built once with no trailing slash; every endpoint path passed to the helpers starts with
        /// "/" and is appended directly.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Volatile because several request paths write it and IsAvailable may be read from another
        /// thread; each read sees the latest completed write.
        /// </summary>
        private volatile bool _available;

        public bool IsAvailable => _available;

        public MetaServerClient(string host, int metaPort)
        {
            _baseUrl = $"http://{host}:{metaPort}";
            _logger.Debug("MetaServerClient initialized: {BaseUrl}", _baseUrl);
        }

        /// <summary>
        /// Check if the meta-server is alive and updates _available.
        /// </summary>
        public bool CheckHealth()
        {
            try
            {
                // Uses plain HttpGet with no retry, so a single failure within the 2-second
                // timeout marks the server unavailable immediately.
                string json = HttpGet("/meta/health", 2000);
                if (json == null) { _available = false; return false; }

                using (var doc = JsonDocument.Parse(json))
                {
                    string status = doc.RootElement.TryGetProperty("status", out var s) ? s.GetString() : null;
                    // Only an exact, case-sensitive "ok" counts as healthy; a missing status, any
                    // other string, or a non-string status (which makes GetString throw into the
                    // catch below) all leave _available false.
                    _available = status == "ok";
                    _logger.Debug("MetaServer health: {Status}", status);
                    return _available;
                }
            }
            catch (WebException ex)
            {
                _logger.Debug(ex, "MetaServer health check failed (network)");
                _available = false;
                return false;
            }
            catch (Exception ex)
            {
                // Parse errors, teardown races (WaitHandle disposed), etc. — treat as unreachable.
                _logger.Warn(ex, "MetaServer health check failed (unexpected)");
                _available = false;
                return false;
            }
        }

        /// <summary>
        /// GET /meta/features?path={path} — single path lookup.
        /// Returns null on 404, 503, or any error.
        /// </summary>
        public MoodFeatureResult GetFeatures(string path)
        {
            try
            {
                // Escapes the whole path, including slashes and spaces, so it travels as a single
                // query value; "a b/c.flac" becomes "a%20b%2Fc.flac".
                string encoded = Uri.EscapeDataString(path);
                // Goes through the retry wrapper: a 404 returns null at once, while other errors
                // wait 500 ms and try once more, so a failing lookup can take about two timeouts
                // plus the pause.
                string json = HttpGetWithRetry("/meta/features?path=" + encoded, 2000);
                if (json == null) return null;
                // Returns null when the reply lacks "matched": true or a "features" object, as
                // well as on 404 or network failure, so callers cannot tell "not found" from
                // "unreachable" by the return value alone.
                return ParseFeatureResult(json);
            }
            catch (WebException ex)
            {
                _logger.Debug(ex, "GetFeatures network failure for {Path}", path);
                return null;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "GetFeatures unexpected failure for {Path}", path);
                return null;
            }
        }

        /// <summary>Returns the `ownedKeyCount` reported by the meta-server's
        /// `/meta/health` endpoint, or -1 if the endpoint is unreachable or the
        /// value is missing. Lets the caller check whether the server still holds
        /// the owned keys posted earlier before posting them again.</summary>
        public int GetOwnedKeyCount()
        {
            try
            {
                // Reads the same health endpoint as CheckHealth but does not touch _available, so
                // a failure here leaves IsAvailable unchanged.
                string json = HttpGet("/meta/health", 2000);
                if (json == null) return -1;

                using (var doc = JsonDocument.Parse(json))
                {
                    var root = doc.RootElement;
                    // Walks features.peerSync.ownedKeyCount; any missing level, a non-number, or a
                    // number that does not fit an int (fractional or above int.MaxValue) falls
                    // through to -1. Checking ValueKind first keeps TryGetInt32 from throwing on
                    // non-numbers.
                    if (root.TryGetProperty("features", out var features) &&
                        features.TryGetProperty("peerSync", out var psync) &&
                        psync.TryGetProperty("ownedKeyCount", out var ok) &&
                        ok.ValueKind == JsonValueKind.Number &&
                        ok.TryGetInt32(out int n))
                    {
                        return n;
                    }
                }
            }
            catch (WebException ex) { _logger.Debug(ex, "GetOwnedKeyCount network failure"); }
            catch (Exception ex) { _logger.Warn(ex, "GetOwnedKeyCount unexpected failure"); }
            // -1 is kept apart from 0 so a caller can tell "server holds no keys" from "could not
            // ask".
            return -1;
        }

        /// <summary>POST the full owned-key set to the meta-server so it can
        /// filter /meta/features/batch responses down to owned keys. Keys are sent in
        /// chunks; only the first chunk may replace the server's existing set.
        /// Returns false if a chunk fails or the operation is cancelled.</summary>
        public bool PostOwnedKeys(IEnumerable<string> keys, bool replace = true, CancellationToken ct = default)
        {
            // A null sequence is a failure, but a sequence with no usable keys is reported as
            // success without contacting the server, so an empty set with replace=true does not
            // clear the server's existing keys.
            if (keys == null) return false;
            var keyList = new List<string>();
            // Drops null and empty keys but keeps duplicates and order; the sequence is enumerated
            // exactly once here.
            foreach (var k in keys) if (!string.IsNullOrEmpty(k)) keyList.Add(k);
            if (keyList.Count == 0) { _logger.Debug("PostOwnedKeys: empty keys — nothing to post"); return true; }
            // With 1,200,000 keys the loop sends chunks of 500,000, 500,000 and 200,000 at offsets
            // 0, 500,000 and 1,000,000.
            const int CHUNK = 500_000;
            var t0 = DateTime.UtcNow;
            int chunks = 0;
            for (int offset = 0; offset < keyList.Count; offset += CHUNK)
            {
                // Cancellation is checked only between chunks, so a chunk already in flight
                // finishes (or times out) before the method returns false.
                if (ct.IsCancellationRequested)
                {
                    _logger.Debug("PostOwnedKeys: cancelled after {0} chunk(s) — stopping", chunks);
                    return false;
                }
                int take = Math.Min(CHUNK, keyList.Count - offset);
                var chunk = keyList.GetRange(offset, take);
                // Only the chunk at offset 0 carries replace=true, so later chunks add to what the
                // first one set; with replace=false every chunk adds.
                var body = new { replace = replace && offset == 0, keys = chunk };
                string json = JsonSerializer.Serialize(body, JsonOptions.Compact);
                // Each chunk gets a 60-second timeout per attempt and one retry through
                // HttpPostWithRetry.
                string result = HttpPostWithRetry("/meta/owned-keys", json, 60000);
                // Earlier chunks stay on the server when a later one fails, so the server may hold
                // only part of the set; the caller must post again to recover.
                if (result == null)
                {
                    _logger.Warn("PostOwnedKeys: chunk {0} ({1} keys) failed — aborting, gate may be partially armed",
                        chunks + 1, take);
                    return false;
                }
                chunks++;
            }
            // Elapsed time covers filtering, serialization and all chunk posts, including any
            // retry pauses.
            var ms = (int)(DateTime.UtcNow - t0).TotalMilliseconds;
            _logger.Info("PostOwnedKeys: gate armed — {0} keys in {1} chunk(s), {2}ms",
                keyList.Count, chunks, ms);
            return true;
        }

        /// <summary>
        /// POST /meta/features/batch — batch lookup with path + metadata.
        /// Returns dictionary of path → MoodFeatureResult for found tracks.
        /// Uses longer timeout since batch queries take more server time.
        /// </summary>
        public Dictionary<string, MoodFeatureResult> GetFeaturesBatch(MetaBatchQuery[] queries)
        {
            // Keys compare case-insensitively, so two request paths that differ only by case share
            // one entry and the later match overwrites the earlier.
            var results = new Dictionary<string, MoodFeatureResult>(StringComparer.OrdinalIgnoreCase);
            if (queries == null || queries.Length == 0) return results;

            try
            {
                var requests = new object[queries.Length];
                for (int i = 0; i < queries.Length; i++)
                {
                    var q = queries[i];
                    // Every query is sent with all six fields, null or not, so the server can fall
                    // back from path to hash or tag matching.
                    requests[i] = new { path = q.Path, audioMd5 = q.AudioMd5, artist = q.Artist, title = q.Title, album = q.Album, duration = q.Duration };
                }
                string requestJson = JsonSerializer.Serialize(new { requests }, JsonOptions.Compact);

                // 10-second timeout per attempt; with the retry a failing batch can block for
                // roughly 20.5 seconds before returning the empty dictionary.
                string responseJson = HttpPostWithRetry("/meta/features/batch", requestJson, 10000);
                if (responseJson == null) return results;

                using (var doc = JsonDocument.Parse(responseJson))
                {
                    // A reply without a "results" property is treated as no matches rather than as
                    // an error.
                    if (!doc.RootElement.TryGetProperty("results", out var resultsArray))
                        return results;

                    // Results are matched to queries only by position, so the server must answer
                    // in request order; the i-th element belongs to queries[i].
                    int idx = 0;
                    foreach (var element in resultsArray.EnumerateArray())
                    {
                        // Extra trailing elements are ignored and logged, and everything matched
                        // before them is kept.
                        if (idx >= queries.Length)
                        {
                            _logger.Warn("Batch response has more results ({0}) than queries ({1})", idx + 1, queries.Length);
                            break;
                        }
                        // A "matched" value that is not a JSON boolean makes GetBoolean throw; the
                        // outer catch then returns whatever was collected so far.
                        if (element.TryGetProperty("matched", out var m) && m.GetBoolean())
                        {
                            // ParseFeatureFromElement checks "matched" again and also requires a
                            // "features" object, so a matched entry without features is skipped.
                            var parsed = ParseFeatureFromElement(element);
                            if (parsed != null && !string.IsNullOrEmpty(queries[idx].Path))
                                results[queries[idx].Path] = parsed;
                        }
                        idx++;
                    }
                    // A short reply leaves the trailing queries unmatched, so they are simply
                    // absent from the dictionary.
                    if (idx < queries.Length)
                        _logger.Debug("Batch response has fewer results ({0}) than queries ({1})", idx, queries.Length);
                }

                _logger.Debug("Batch lookup with metadata: {Requested} requested, {Found} found", queries.Length, results.Count);
                return results;
            }
            catch (WebException ex)
            {
                _logger.Debug(ex, "GetFeaturesBatch (with metadata) network failure ({Count} queries)", queries.Length);
                // Returns the same dictionary instance in every exit path, so an exception
                // part-way through parsing still hands back the entries found before it.
                return results;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "GetFeaturesBatch (with metadata) unexpected failure ({Count} queries)", queries.Length);
                return results;
            }
        }

        /// <summary>
        /// Path-only variant of the batch lookup: it sends just "path" per request, and results
        /// follow the same positional mapping and case-insensitive keys as the metadata overload.
        /// </summary>
        public Dictionary<string, MoodFeatureResult> GetFeaturesBatch(string[] paths)
        {
            var results = new Dictionary<string, MoodFeatureResult>(StringComparer.OrdinalIgnoreCase);
            if (paths == null || paths.Length == 0) return results;

            try
            {
                // Build request JSON
                var requests = new object[paths.Length];
                for (int i = 0; i < paths.Length; i++)
                {
                    // A null entry is still sent so request positions stay aligned with the
                    // response array.
                    requests[i] = new { path = paths[i] };
                }
                var jsonBody = new { requests };
                string requestJson = JsonSerializer.Serialize(jsonBody, JsonOptions.Compact);

                string responseJson = HttpPostWithRetry("/meta/features/batch", requestJson, 10000);
                if (responseJson == null) return results;

                using (var doc = JsonDocument.Parse(responseJson))
                {
                    if (!doc.RootElement.TryGetProperty("results", out var resultsArray))
                        return results;

                    int idx = 0;
                    foreach (var element in resultsArray.EnumerateArray())
                    {
                        if (idx >= paths.Length)
                        {
                            _logger.Warn("Batch response has more results ({0}) than queries ({1})", idx + 1, paths.Length);
                            break;
                        }
                        if (element.TryGetProperty("matched", out var m) && m.GetBoolean())
                        {
                            var parsed = ParseFeatureFromElement(element);
                            // Unlike the metadata overload, there is no empty-path guard, so an
                            // empty string becomes a key here; a null path makes the dictionary
                            // indexer throw into the outer catch, which returns the results
                            // gathered so far.
                            if (parsed != null)
                                results[paths[idx]] = parsed;
                        }
                        idx++;
                    }
                    if (idx < paths.Length)
                        _logger.Debug("Batch response has fewer results ({0}) than queries ({1})", idx, paths.Length);
                }

                _logger.Debug("Batch lookup: {Requested} requested, {Found} found", paths.Length, results.Count);
                return results;
            }
            catch (WebException ex)
            {
                _logger.Debug(ex, "GetFeaturesBatch network failure ({Count} paths)", paths.Length);
                return results;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "GetFeaturesBatch unexpected failure ({Count} paths)", paths.Length);
                return results;
            }
        }

        /// <summary>
        /// GET /meta/stats — return mood coverage count, or -1 on failure.
        /// </summary>
        public int GetMoodTrackCount()
        {
            try
            {
                // No retry and no change to _available; one failed request yields -1.
                string json = HttpGet("/meta/stats", 2000);
                if (json == null) return -1;

                using (var doc = JsonDocument.Parse(json))
                {
                    var root = doc.RootElement;
                    // Try { data: { withMoodFeatures } } then { withMoodFeatures }
                    if (root.TryGetProperty("data", out var data)) root = data;
                    // A missing or out-of-range count falls through to -1; a non-numeric value
                    // makes TryGetInt32 throw, and the generic catch also turns that into -1.
                    if (root.TryGetProperty("withMoodFeatures", out var mood) && mood.TryGetInt32(out int val))
                        return val;
                }
            }
            catch (WebException ex)
            {
                _logger.Debug(ex, "GetMoodTrackCount network failure");
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "GetMoodTrackCount unexpected failure");
            }
            return -1;
        }

        // --- HTTP helpers ---

        private string HttpGet(string path, int timeoutMs)
        {
            // Non-success HTTP status codes surface as WebException from GetResponse, so this
            // helper either returns a body or throws; its callers rely on that to branch.
            var request = WebRequest.CreateHttp(_baseUrl + path);
            request.Method = "GET";
            // Timeout bounds the connect-and-response wait and ReadWriteTimeout bounds each stream
            // read, so a slow body read is capped separately from the initial response.
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;

            // Disposed in reverse order (Using statement disposes innermost first)
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Same contract as HttpGet: it returns the UTF-8 body or throws, and a non-success status
        /// throws WebException.
        /// </summary>
        private string HttpPost(string path, string jsonBody, int timeoutMs)
        {
            var request = WebRequest.CreateHttp(_baseUrl + path);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;

            byte[] bodyBytes = Encoding.UTF8.GetBytes(jsonBody);
            // ContentLength is the UTF-8 byte count, not the string length; a key with non-ASCII
            // characters takes more bytes than characters.
            request.ContentLength = bodyBytes.Length;

            // The request body must be written and its stream closed before GetResponse, or the
            // request is not complete.
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(bodyBytes, 0, bodyBytes.Length);
            }

            // Disposed in reverse order (Using statement disposes innermost first)
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Tries once, then for anything but a 404 waits 500 ms and tries again; any success or a
        /// 404 marks the server available, and a failed retry returns null.
        /// </summary>
        private string HttpGetWithRetry(string path, int timeoutMs)
        {
            try
            {
                var result = HttpGet(path, timeoutMs);
                _available = true;
                return result;
            }
            catch (WebException ex)
            {
                // A 404 means the server answered and just has no entry, so it returns null at
                // once without a retry and keeps _available true.
                if (ex.Status == WebExceptionStatus.ProtocolError && ex.Response is HttpWebResponse notFound && notFound.StatusCode == HttpStatusCode.NotFound)
                {
                    notFound.Dispose();
                    _available = true;
                    return null;
                }
                // Disposing the error response frees its connection before the retry reuses the
                // endpoint.
                if (ex.Response != null) ex.Response.Dispose();
                // Blocks the calling thread for the pause, so callers on a UI or request thread
                // wait the full retry time.
                System.Threading.Thread.Sleep(500);
                try
                {
                    var result = HttpGet(path, timeoutMs);
                    _available = true;
                    return result;
                }
                catch (WebException ex2)
                {
                    if (ex2.Response != null) ex2.Response.Dispose();
                    // Logs both attempts' statuses and clears _available.
                    MarkDeadAfterRetry(path, ex.Status, ex2.Status);
                    return null;
                }
                catch (Exception ex2)
                {
                    _logger.Debug(ex2, "MetaServer GET {Path} retry threw non-WebException ({Type})",
                        path, ex2.GetType().Name);
                    // Success stands in for "no web status" here because the retry failed with a
                    // non-web exception.
                    MarkDeadAfterRetry(path, ex.Status, WebExceptionStatus.Success);
                    return null;
                }
            }
            catch (Exception ex) // Non-WebException (DNS failure mid-flight, teardown race, etc.)
            {
                _logger.Debug(ex, "MetaServer GET {Path} first attempt threw non-WebException ({Type})",
                    path, ex.GetType().Name);
                System.Threading.Thread.Sleep(500);
                try
                {
                    var result = HttpGet(path, timeoutMs);
                    _available = true;
                    return result;
                }
                catch (WebException ex3)
                {
                    if (ex3.Response != null) ex3.Response.Dispose();
                    // The first attempt threw a non-web exception, so there is no first web status
                    // to report.
                    MarkDeadAfterRetry(path, WebExceptionStatus.Success, ex3.Status);
                    return null;
                }
                catch (Exception ex3)
                {
                    _logger.Debug(ex3, "MetaServer GET {Path} retry threw non-WebException ({Type})",
                        path, ex3.GetType().Name);
                    // When both attempts throw non-web exceptions, _available keeps whatever value
                    // it had before this call.
                    return null;
                }
            }
        }

        /// <summary>
        /// Same retry shape as HttpGetWithRetry but with no 404 shortcut: any WebException,
        /// including a 404, gets one more attempt after 500 ms. The body is sent again unchanged,
        /// so a retried POST may reach the server twice.
        /// </summary>
        private string HttpPostWithRetry(string path, string body, int timeoutMs)
        {
            try
            {
                var result = HttpPost(path, body, timeoutMs);
                _available = true;
                return result;
            }
            catch (WebException ex)
            {
                if (ex.Response != null) ex.Response.Dispose();
                System.Threading.Thread.Sleep(500);
                try
                {
                    var result = HttpPost(path, body, timeoutMs);
                    _available = true;
                    return result;
                }
                catch (WebException ex2)
                {
                    if (ex2.Response != null) ex2.Response.Dispose();
                    MarkDeadAfterRetry(path, ex.Status, ex2.Status);
                    return null;
                }
                catch (Exception ex2)
                {
                    _logger.Debug(ex2, "MetaServer POST {Path} retry threw non-WebException ({Type})",
                        path, ex2.GetType().Name);
                    MarkDeadAfterRetry(path, ex.Status, WebExceptionStatus.Success);
                    return null;
                }
            }
            catch (Exception ex) // Non-WebException (DNS failure mid-flight, teardown race, etc.)
            {
                _logger.Debug(ex, "MetaServer POST {Path} first attempt threw non-WebException ({Type})",
                    path, ex.GetType().Name);
                System.Threading.Thread.Sleep(500);
                try
                {
                    var result = HttpPost(path, body, timeoutMs);
                    _available = true;
                    return result;
                }
                catch (WebException ex3)
                {
                    if (ex3.Response != null) ex3.Response.Dispose();
                    MarkDeadAfterRetry(path, WebExceptionStatus.Success, ex3.Status);
                    return null;
                }
                catch (Exception ex3)
                {
                    _logger.Debug(ex3, "MetaServer POST {Path} retry threw non-WebException ({Type})",
                        path, ex3.GetType().Name);
                    // As in the GET wrapper, two non-web failures leave _available untouched.
                    return null;
                }
            }
        }

        /// <summary>
        /// The only place a failed request clears _available; the two statuses are used only for
        /// the log message.
        /// </summary>
        private void MarkDeadAfterRetry(string path, WebExceptionStatus first, WebExceptionStatus second)
        {
            _available = false;
            _logger.Debug("MetaServer marked unavailable after {Path} retry failed ({First}/{Second})",
                path, first, second);
        }

        private static MoodFeatureResult ParseFeatureResult(string json)
        {
            // The document is disposed on return, which is safe because ParseFeatureFromElement
            // copies every value out into plain fields and arrays.
            using (var doc = JsonDocument.Parse(json))
            {
                return ParseFeatureFromElement(doc.RootElement);
            }
        }

        private static MoodFeatureResult ParseFeatureFromElement(JsonElement root)
        {
            // Returns null unless "matched" is true and a "features" property exists; a "matched"
            // value that is not a boolean makes GetBoolean throw to the caller.
            if (!root.TryGetProperty("matched", out var m) || !m.GetBoolean()) return null;
            if (!root.TryGetProperty("features", out var feat)) return null;

            var result = new MoodFeatureResult
            {
                Confidence = GetDouble(root, "confidence"),
                MatchType = GetString(root, "matchType"),
                Key = GetString(feat, "key"),
                SpectralCentroid = GetDouble(feat, "spectralCentroid"),
                SpectralFlux = GetDouble(feat, "spectralFlux"),
                Loudness = GetDouble(feat, "loudness"),
                Danceability = GetDouble(feat, "danceability"),
                Bpm = GetDouble(feat, "bpm"),
                Mode = GetString(feat, "mode"),
                OnsetRate = GetDouble(feat, "onsetRate"),
                ZeroCrossingRate = GetDouble(feat, "zeroCrossingRate"),
                SpectralRms = GetDouble(feat, "spectralRms"),
                SpectralFlatness = GetDouble(feat, "spectralFlatness"),
                Dissonance = GetDouble(feat, "dissonance"),
                PitchSalience = GetDouble(feat, "pitchSalience"),
                ChordsChangesRate = GetDouble(feat, "chordsChangesRate"),
            };

            // A dynamicRange that is present but not numeric makes TryGetDouble throw; a missing
            // one leaves both dynamic-range fields null.
            if (feat.TryGetProperty("dynamicRange", out var dr) && dr.TryGetDouble(out double drVal))
            {
                result.DynamicRange = drVal;
                result.DynamicRangeSource = GetString(feat, "dynamicRangeSource") ?? "essentia-lra";
            }

            // Extended metric scalars
            result.LoudnessMomentary = GetDoubleOrNull(feat, "loudnessMomentary");
            result.LoudnessShortTerm = GetDoubleOrNull(feat, "loudnessShortTerm");
            result.ReplayGain = GetDoubleOrNull(feat, "replayGain");
            result.SilenceRate20dB = GetDoubleOrNull(feat, "silenceRate20dB");
            result.SilenceRate30dB = GetDoubleOrNull(feat, "silenceRate30dB");
            result.SilenceRate60dB = GetDoubleOrNull(feat, "silenceRate60dB");
            result.SpectralRolloff = GetDoubleOrNull(feat, "spectralRolloff");
            result.SpectralComplexity = GetDoubleOrNull(feat, "spectralComplexity");
            result.SpectralEntropy = GetDoubleOrNull(feat, "spectralEntropy");
            result.SpectralKurtosis = GetDoubleOrNull(feat, "spectralKurtosis");
            result.SpectralSkewness = GetDoubleOrNull(feat, "spectralSkewness");
            result.SpectralSpread = GetDoubleOrNull(feat, "spectralSpread");
            result.SpectralStrongPeak = GetDoubleOrNull(feat, "spectralStrongPeak");
            result.SpectralDecrease = GetDoubleOrNull(feat, "spectralDecrease");
            result.SpectralEnergy = GetDoubleOrNull(feat, "spectralEnergy");
            result.SpectralEnergyLow = GetDoubleOrNull(feat, "spectralEnergyLow");
            result.SpectralEnergyMidLow = GetDoubleOrNull(feat, "spectralEnergyMidLow");
            result.SpectralEnergyMidHigh = GetDoubleOrNull(feat, "spectralEnergyMidHigh");
            result.SpectralEnergyHigh = GetDoubleOrNull(feat, "spectralEnergyHigh");
            result.Hfc = GetDoubleOrNull(feat, "hfc");
            result.BarkCrest = GetDoubleOrNull(feat, "barkCrest");
            result.BarkFlatness = GetDoubleOrNull(feat, "barkFlatness");
            result.BarkKurtosis = GetDoubleOrNull(feat, "barkKurtosis");
            result.BarkSkewness = GetDoubleOrNull(feat, "barkSkewness");
            result.BarkSpread = GetDoubleOrNull(feat, "barkSpread");
            result.ErbCrest = GetDoubleOrNull(feat, "erbCrest");
            result.ErbFlatness = GetDoubleOrNull(feat, "erbFlatness");
            result.ErbKurtosis = GetDoubleOrNull(feat, "erbKurtosis");
            result.ErbSkewness = GetDoubleOrNull(feat, "erbSkewness");
            result.ErbSpread = GetDoubleOrNull(feat, "erbSpread");
            result.MelCrest = GetDoubleOrNull(feat, "melCrest");
            result.MelFlatness = GetDoubleOrNull(feat, "melFlatness");
            result.MelKurtosis = GetDoubleOrNull(feat, "melKurtosis");
            result.MelSkewness = GetDoubleOrNull(feat, "melSkewness");
            result.MelSpread = GetDoubleOrNull(feat, "melSpread");
            result.BeatsLoudness = GetDoubleOrNull(feat, "beatsLoudness");
            result.ChordsStrength = GetDoubleOrNull(feat, "chordsStrength");
            result.HpcpCrest = GetDoubleOrNull(feat, "hpcpCrest");
            result.HpcpEntropy = GetDoubleOrNull(feat, "hpcpEntropy");

            // MFCC is accepted either as a JSON array or as a string holding a JSON array; any
            // other value kind leaves Mfcc null.
            if (feat.TryGetProperty("mfcc", out var mfccEl))
            {
                if (mfccEl.ValueKind == JsonValueKind.String)
                {
                    // MFCC may arrive as a JSON string.
                    // Parse it to double[] for downstream use.
                    try
                    {
                        // An unparsable string leaves Mfcc null, while a string holding "null"
                        // deserializes to null.
                        result.Mfcc = JsonSerializer.Deserialize<double[]>(mfccEl.GetString());
                    }
                    catch { /* fallback: leave null */ }
                }
                else if (mfccEl.ValueKind == JsonValueKind.Array)
                {
                    // Elements are copied in order; each must be a JSON number, since TryGetDouble
                    // throws on other value kinds and that exception escapes to the calling
                    // method's catch.
                    var list = new List<double>();
                    foreach (var v in mfccEl.EnumerateArray())
                    {
                        if (v.TryGetDouble(out double d)) list.Add(d);
                    }
                    result.Mfcc = list.ToArray();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns 0.0 when the property is missing; a present non-number throws from TryGetDouble
        /// rather than returning the default.
        /// </summary>
        private static double GetDouble(JsonElement el, string name)
        {
            if (el.TryGetProperty(name, out var p) && p.TryGetDouble(out double val))
                return val;
            return 0.0;
        }

        /// <summary>Nullable double reader — returns null when property is missing. Used
        /// for every extended metric so a row without them still parses.</summary>
        private static double? GetDoubleOrNull(JsonElement el, string name)
        {
            // Same lookup as GetDouble but with null instead of 0.0, so a consumer can tell
            // missing from zero.
            if (el.TryGetProperty(name, out var p) && p.TryGetDouble(out double val))
                return val;
            return null;
        }

        /// <summary>
        /// Returns null both for a missing property and for any non-string value, such as a number
        /// or JSON null, so callers cannot distinguish the two.
        /// </summary>
        private static string GetString(JsonElement el, string name)
        {
            if (el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String)
                return p.GetString();
            return null;
        }
    }

    /// <summary>Static hooks the orchestration layer publishes so infrastructure code
    /// can notify the meta-server of system events.</summary>
    public static class SystemEventHooks
    {
        /// <summary>Callback invoked when a peer sync has completed.</summary>
        public static Action<System.Text.Json.JsonElement> OnPeerSyncCompleted { get; set; }
    }
}

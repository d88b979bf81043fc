/*
 * Serves diagnostic HTTP endpoints. Each one first checks the diagnostics flag in the settings
 * held since construction and answers 404 when that flag is off. The read endpoints build
 * anonymous objects from process and GC counters, Interlocked reads of the shared
 * InstrumentationCounters fields, injected getter delegates and the MBXU.Search.SearchPerfRing
 * buffer, then pass them to ResponseHelper. The embedded page polls /diag/perf and /diag/zalrerio
 * once a second, derives rates in the browser and keeps 120 entries of history. Its Snapshot
 * button posts that history back, and FormatSnapshot turns it into per-column statistics appended
 * to diag-snapshots.log beside the configured log file. The snapshot and search-reset endpoints
 * are also refused in read-only mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using ZalreRio.Core;
using ZalreRio.Core.Observability;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Diagnostic endpoints for the performance-diagnostic page.
    ///
    /// GET /diag            — serves the self-contained HTML page (inline SVG sparklines)
    /// GET /diag/perf       — returns the current process sample as JSON
    /// GET /diag/zalrerio     — returns the ZalreRio-owned counter snapshot as JSON
    /// POST /diag/snapshot  — appends an aggregate-view entry to diag-snapshots.log
    ///
    /// OS-level counters come from System.Diagnostics.Process (the process
    /// ZalreRio.dll is loaded into — the MusicBee.exe process, not a child).
    /// ZalreRio-owned counters (HTTP RPS, WS clients, cloud-meta RTT, cache size,
    /// log backlog) are read from InstrumentationCounters via Interlocked.
    /// </summary>
    public class DiagHandler
    {
        /// <summary>
        /// Read on every request rather than copied into fields, so each handler sees what the
        /// referenced settings hold at call time. May be null, and then every endpoint reports
        /// itself disabled.
        /// </summary>
        private readonly HubSettings _settings;
        /// <summary>
        /// Static, so one "Diag" logger is shared by all instances, including the static
        /// FormatSnapshot path.
        /// </summary>
        private static readonly Logger _logger = HubLogger.GetLogger("Diag");

        /// <summary>
        /// Null is accepted here. IsEnabled and the LogPath lookup both use null-conditional
        /// access, so null settings disable every endpoint instead of throwing.
        /// </summary>
        public DiagHandler(HubSettings settings)
        {
            _settings = settings;
        }

        // Getter for the WebSocket client count; a null getter means unwired and
        // we emit 0. Keeps DiagHandler free of a hard reference to the socket handler.
        public Func<int> WsClientGetter { get; set; }
        /// <summary>
        /// Optional source for the mood-cache entry count. When unset, /diag/zalrerio reports 0
        /// entries.
        /// </summary>
        public Func<int> MoodCacheCountGetter { get; set; }
        /// <summary>
        /// Optional source for the approximate mood-cache size in bytes. When unset, 0L is
        /// reported; the page divides it by 1024 to show KB.
        /// </summary>
        public Func<long> MoodCacheBytesGetter { get; set; }

        /// <summary>
        /// True only when the settings, their Diagnostics object and DiagEndpointEnabled are all
        /// present and true. A null anywhere gives false, which every public handler turns into a
        /// 404 before doing any work.
        /// </summary>
        private bool IsEnabled()
        {
            return _settings?.Diagnostics?.DiagEndpointEnabled == true;
        }

        // GET /diag/search — search-surface latency summary.
        //
        // Returns the rolling in-memory ring buffer as:
        //   {
        //     "summary": {
        //       "count":    <int>,           // samples in buffer right now
        //       "totalRecorded": <long>,
        //       "capacity": <int>,
        //       "library":   { count, latencyMs: {...}, candidates: {...}, mbCalls: {...} },
        //       "federated": { ... },
        //       "combined":  { ... }
        //     },
        //     "recent": [ { ts, endpoint, query, queryLength, mode, totalMs, resultCount, candidateCount,
        //                    limit, breakdown: {...phases}, counters: {...per-call-type}} ]
        //   }
        //
        // No file I/O, no MB calls.
        public void SendSearchPerf(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The gate runs before the query string or the ring is touched, so a disabled endpoint
            // reads no search data.
            if (!IsEnabled())
            {
                _logger.Trace("/diag/search rejected — DiagEndpointEnabled=false");
                ResponseHelper.SendError(response, 404, "NOT_FOUND",
                    "Diagnostic endpoint disabled. Enable diagnostics.diagEndpointEnabled in zalrerio.json.");
                return;
            }

            // Default number of recent entries. It is kept when the "recent" parameter is missing,
            // not an integer, or negative.
            int recentLimit = 50;
            try
            {
                // Any exception while parsing, such as a null Url, is swallowed and leaves the
                // default of 50. For example, "?recent=abc" and "?recent=-3" both keep 50, and
                // "?recent=0" yields an empty recent list.
                var q = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
                // Clamped to the ring capacity, so asking for more entries than the ring can hold
                // returns at most Capacity entries.
                if (int.TryParse(q["recent"], out int r) && r >= 0) recentLimit = Math.Min(r, MBXU.Search.SearchPerfRing.Capacity);
            }
            catch { /* keep default */ }

            // Summary statistics and the raw entries come from two separate calls on the shared
            // ring.
            var summary = MBXU.Search.SearchPerfRing.ComputeSummary();
            var snapshot = MBXU.Search.SearchPerfRing.Snapshot();

            // Pre-sized to the smaller of the requested limit and the available entries, so an
            // empty ring allocates nothing.
            var recent = new List<object>(Math.Min(recentLimit, snapshot.Length));
            // Walks from the last array index toward 0 and stops after recentLimit entries, so the
            // output holds the tail of the snapshot in reverse order. With 200 entries and
            // recent=50, indices 199 down to 150 are emitted.
            for (int i = snapshot.Length - 1; i >= 0 && recent.Count < recentLimit; i--)
            {
                var s = snapshot[i];
                // Timestamps use the round-trip "o" format, millisecond timings are rounded to one
                // decimal, and call counters are passed through unchanged.
                recent.Add(new
                {
                    ts = s.TimestampUtc.ToString("o"),
                    endpoint = s.Endpoint,
                    query = s.Query,
                    queryLength = s.QueryLength,
                    mode = s.Mode,
                    totalMs = Math.Round(s.TotalMs, 1),
                    resultCount = s.ResultCount,
                    candidateCount = s.CandidateCount,
                    limit = s.Limit,
                    breakdown = new
                    {
                        mbMs = Math.Round(s.MbMs, 1),
                        cueMs = Math.Round(s.CueMs, 1),
                        albumMergeMs = Math.Round(s.AlbumMergeMs, 1),
                        postFilterMs = Math.Round(s.PostFilterMs, 1),
                        sortMs = Math.Round(s.SortMs, 1),
                        pageMs = Math.Round(s.PageMs, 1)
                    },
                    counters = new
                    {
                        mbCalls = s.MbCalls,
                        queryFiles = s.QueryFiles,
                        queryLookupTable = s.QueryLookupTable,
                        queryLookupTableRaw = s.QueryLookupTableRaw,
                        getTag = s.GetTag,
                        getTags = s.GetTags,
                        getProperty = s.GetProperty,
                        getBasicInfo = s.GetBasicInfo,
                        playlistApi = s.PlaylistApi
                    }
                });
            }

            // The three per-scope statistics blocks all go through SerializeStats, so library,
            // federated and combined share one JSON shape.
            var body = new
            {
                summary = new
                {
                    count = summary.Count,
                    totalRecorded = summary.TotalRecorded,
                    capacity = summary.Capacity,
                    library = SerializeStats(summary.Library),
                    federated = SerializeStats(summary.Federated),
                    combined = SerializeStats(summary.Combined)
                },
                recent = recent
            };
            // Sent through SendSuccess, unlike SendPerf and SendZalrerio, which call SendJson with
            // an explicit 200.
            ResponseHelper.SendSuccess(response, body);
        }

        // Per-endpoint stats → JSON shape. Rounded to 1 decimal for ms, 0 for counts
        // (avoids showing "1.0000001 candidates").
        private static object SerializeStats(MBXU.Search.SearchPerfRing.EndpointStats s)
        {
            // A missing stats object is replaced by a default-constructed one, so a scope with no
            // samples still serializes with every key present.
            if (s == null) s = new MBXU.Search.SearchPerfRing.EndpointStats();
            // Math.Round without a MidpointRounding argument rounds halves to even. For example,
            // 2.5 candidates becomes 2, 3.5 becomes 4, and 12.25 ms stays 12.2 only if its binary
            // value falls below the midpoint.
            return new
            {
                count = s.Count,
                latencyMs = new
                {
                    p50 = Math.Round(s.P50Ms, 1),
                    p90 = Math.Round(s.P90Ms, 1),
                    p95 = Math.Round(s.P95Ms, 1),
                    p99 = Math.Round(s.P99Ms, 1),
                    max = Math.Round(s.MaxMs, 1),
                    mean = Math.Round(s.MeanMs, 1)
                },
                candidates = new { p50 = Math.Round(s.P50Candidates, 0), p95 = Math.Round(s.P95Candidates, 0), max = Math.Round(s.MaxCandidates, 0) },
                mbCalls = new { p50 = Math.Round(s.P50MbCalls, 0), p95 = Math.Round(s.P95MbCalls, 0), max = Math.Round(s.MaxMbCalls, 0) }
            };
        }

        // POST /diag/search/reset — clear the ring buffer. Used between bench runs
        // to get clean stats. Same gate as everything else under /diag.
        public void ResetSearchPerf(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The disabled check comes first, so a read-only client calling a disabled endpoint
            // gets 404, not 403.
            if (!IsEnabled())
            {
                ResponseHelper.SendError(response, 404, "NOT_FOUND", "Diagnostic endpoint disabled.");
                return;
            }
            // Clearing changes shared state, so it is refused for clients that AccessControl marks
            // read-only.
            if (AccessControl.IsReadOnlyFor(_settings, request))
            {
                ResponseHelper.SendError(response, 403, "FORBIDDEN", "API is in read-only mode");
                return;
            }
            // The ring is static, so the reset affects every client that later reads /diag/search,
            // not only the caller.
            MBXU.Search.SearchPerfRing.Reset();
            ResponseHelper.SendSuccess(response, new { cleared = true });
        }

        /// <summary>
        /// GET /diag/perf — OS-level counters for the current process.
        /// Sample fields: CPU time (renderer computes %), thread/handle counts,
        /// working set / private bytes, GC collection counts, and a system-wide NIC byte
        /// snapshot (whole-NIC, not just this process).
        /// </summary>
        public void SendPerf(HttpListenerResponse response)
        {
            // Same gate and message as the other read endpoints.
            if (!IsEnabled())
            {
                _logger.Trace("/diag/perf rejected — DiagEndpointEnabled=false");
                ResponseHelper.SendError(response, 404, "NOT_FOUND",
                    "Diagnostic endpoint disabled. Enable diagnostics.diagEndpointEnabled in zalrerio.json.");
                return;
            }

            // The outer try covers process access and sending. Any unexpected failure becomes a
            // 500 carrying the exception message.
            try
            {
                // GetCurrentProcess returns a disposable Process. The using block releases it once
                // the sample has been sent.
                using (var proc = Process.GetCurrentProcess())
                {
                    // These stay zero if interface enumeration fails before any interface is
                    // summed.
                    long bytesIn = 0, bytesOut = 0;
                    // The NIC loop has its own try, so a failure partway through keeps the totals
                    // already added and the rest of the sample is still sent. Interfaces after the
                    // failing one are left out.
                    try
                    {
                        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                        {
                            // Interfaces that are not up are skipped.
                            if (nic.OperationalStatus != OperationalStatus.Up) continue;
                            // Loopback is skipped, so local-only traffic is not counted. The sums
                            // cover every other active interface on the machine, not just this
                            // process.
                            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                            // These are cumulative byte counters. The page turns them into KB/s by
                            // differencing consecutive samples.
                            var stats = nic.GetIPv4Statistics();
                            bytesIn += stats.BytesReceived;
                            bytesOut += stats.BytesSent;
                        }
                    }
                    catch (Exception nicEx)
                    {
                        _logger.Debug(nicEx, "DiagHandler: NIC stats partial-failure, returning what we have");
                    }

                    // Reading Threads can throw. In that case the count is reported as 0 instead
                    // of failing the whole sample.
                    int threadCount = 0;
                    try { threadCount = proc.Threads.Count; }
                    catch (Exception threadEx) { _logger.Debug(threadEx, "DiagHandler: Process.Threads read failed"); }

                    // ts is Unix milliseconds. processorMs is cumulative CPU time over all
                    // threads. The MB fields use integer division, so 1,572,864 bytes reports as
                    // 1. GC counts are cumulative since process start. logicalProcessors lets the
                    // page scale CPU time to a percentage.
                    var sample = new
                    {
                        ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        processorMs = (long)proc.TotalProcessorTime.TotalMilliseconds,
                        workingSetMB = proc.WorkingSet64 / (1024L * 1024),
                        privateMB = proc.PrivateMemorySize64 / (1024L * 1024),
                        threadCount,
                        handleCount = proc.HandleCount,
                        gen0 = GC.CollectionCount(0),
                        gen1 = GC.CollectionCount(1),
                        gen2 = GC.CollectionCount(2),
                        bytesIn = bytesIn,
                        bytesOut = bytesOut,
                        logicalProcessors = Environment.ProcessorCount
                    };

                    // Sent with an explicit 200 through the plain JSON path.
                    ResponseHelper.SendJson(response, 200, sample);
                }
            }
            catch (Exception ex)
            {
                // Logged at Error level, and the caller receives a 500 with the exception message.
                _logger.Error(ex, "DiagHandler.SendPerf failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// GET /diag/zalrerio — ZalreRio-owned counter snapshot. The diag client samples
        /// this alongside /diag/perf at 1 Hz and derives rates (HTTP RPS, WS events/s,
        /// log lines/s) from cumulative-counter deltas.
        /// </summary>
        public void SendZalrerio(HttpListenerResponse response)
        {
            // Same gate and message as the other read endpoints.
            if (!IsEnabled())
            {
                _logger.Trace("/diag/zalrerio rejected — DiagEndpointEnabled=false");
                ResponseHelper.SendError(response, 404, "NOT_FOUND",
                    "Diagnostic endpoint disabled. Enable diagnostics.diagEndpointEnabled in zalrerio.json.");
                return;
            }

            try
            {
                // One timestamp is taken for both "ago" fields, so they are measured against the
                // same instant.
                long nowTicks = DateTime.UtcNow.Ticks;
                // Interlocked.Read gives an untorn 64-bit read even in a 32-bit process. A stored
                // value of zero means the event never happened and produces a null "ago" field.
                // Despite its name, this local holds the last error timestamp.
                long lastMetaReq = Interlocked.Read(ref InstrumentationCounters.MetaLastErrorTicksUtc);
                // Config reload time, handled the same way: zero gives null, otherwise elapsed
                // whole seconds.
                long lastCfgReload = Interlocked.Read(ref InstrumentationCounters.SettingsLastReloadTicksUtc);

                // Counters here are cumulative. The page derives per-second rates from the deltas
                // between consecutive samples. The getter delegates run on the request thread, and
                // an exception from one of them reaches the outer catch as a 500.
                var sample = new
                {
                    ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    http = new
                    {
                        inFlight = Interlocked.Read(ref InstrumentationCounters.HttpInFlightRequests),
                        totalRequests = Interlocked.Read(ref InstrumentationCounters.HttpTotalRequests),
                        totalErrors = Interlocked.Read(ref InstrumentationCounters.HttpTotalErrors),
                        bytesIn = Interlocked.Read(ref InstrumentationCounters.HttpBytesIn),
                        bytesOut = Interlocked.Read(ref InstrumentationCounters.HttpBytesOut)
                    },
                    ws = new
                    {
                        clients = WsClientGetter != null ? WsClientGetter() : 0,
                        eventsSent = Interlocked.Read(ref InstrumentationCounters.WsEventsSent),
                        eventsDropped = Interlocked.Read(ref InstrumentationCounters.WsEventsDropped)
                    },
                    metaClient = new
                    {
                        outboundRequests = Interlocked.Read(ref InstrumentationCounters.MetaOutboundRequests),
                        bytesSent = Interlocked.Read(ref InstrumentationCounters.MetaBytesSent),
                        bytesReceived = Interlocked.Read(ref InstrumentationCounters.MetaBytesReceived),
                        lastLatencyMs = Interlocked.Read(ref InstrumentationCounters.MetaLastLatencyMs),
                        lastErrorAgoSec = lastMetaReq == 0 ? (long?)null : (nowTicks - lastMetaReq) / TimeSpan.TicksPerSecond
                    },
                    moodCache = new
                    {
                        entries = MoodCacheCountGetter != null ? MoodCacheCountGetter() : 0,
                        approxBytes = MoodCacheBytesGetter != null ? MoodCacheBytesGetter() : 0L
                    },
                    config = new
                    {
                        reloadCount = Interlocked.Read(ref InstrumentationCounters.SettingsReloadCount),
                        lastReloadAgoSec = lastCfgReload == 0 ? (long?)null : (nowTicks - lastCfgReload) / TimeSpan.TicksPerSecond
                    },
                    log = new
                    {
                        backlogDepth = HubLogger.QueueDepth,
                        totalLines = Interlocked.Read(ref InstrumentationCounters.LogTotalLines)
                    }
                };

                // The "ago" values use integer tick division, so a gap of 45,000,000 ticks (4.5 s)
                // reports as 4.
                ResponseHelper.SendJson(response, 200, sample);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "DiagHandler.SendZalrerio failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// Two gates apply: the general diag flag, then PickJournalEnabled, each answering 404 with
        /// its own message. The JSON is built by hand as
        /// {"success":true,"data":{"count":N,"picks":[...]}}, with each record rendered by
        /// PickTraceFormatter.ToJson and joined with commas.
        /// </summary>
        public void SendAutoQPicks(HttpListenerResponse response)
        {
            if (!IsEnabled())
            {
                _logger.Trace("/diag/autoq/picks rejected — DiagEndpointEnabled=false");
                ResponseHelper.SendError(response, 404, "NOT_FOUND",
                    "Diagnostic endpoint disabled. Enable diagnostics.diagEndpointEnabled in zalrerio.json.");
                return;
            }

            // Comparing with != true makes null settings or null Diagnostics count as disabled.
            if (_settings?.Diagnostics?.PickJournalEnabled != true)
            {
                ResponseHelper.SendError(response, 404, "NOT_FOUND",
                    "Pick journal disabled. Enable diagnostics.pickJournalEnabled in zalrerio.json.");
                return;
            }

            try
            {
                // The records are read once, so the count and the array elements come from the
                // same list.
                var records = PickJournal.Recent();
                var sb = new StringBuilder(1024);
                // The envelope is written as text so the formatter's output can be inserted
                // verbatim. This requires ToJson to return a complete JSON value for each record.
                sb.Append("{\"success\":true,\"data\":{");
                sb.Append("\"count\":").Append(records.Count).Append(",");
                sb.Append("\"picks\":[");
                for (int i = 0; i < records.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(PickTraceFormatter.ToJson(records[i]));
                }
                sb.Append("]}}");
                // Encoded as UTF-8 and sent with an application/json content type.
                ResponseHelper.SendBinary(response, Encoding.UTF8.GetBytes(sb.ToString()), "application/json");
            }
            catch (Exception ex)
            {
                // Any failure in the journal read or formatting becomes a 500 and nothing partial
                // is sent from here.
                _logger.Error(ex, "DiagHandler.SendAutoQPicks failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// Request body cap. The body is a small JSON envelope holding the current
        /// ring contents. Chunked encoding omits Content-Length and is rejected to
        /// keep parsing deterministic.
        /// </summary>
        private const int SnapshotMaxBody = 512 * 1024;

        /// <summary>
        /// POST /diag/snapshot — appends a formatted entry to diag-snapshots.log in
        /// the directory of the configured log file, so the diag page can persist its
        /// in-memory sample buffer across page closes. Body is JSON
        /// <c>{ "capturedAt":"…","logicalProcessors":N,"sampleCount":M,"samples":[...] }</c>;
        /// the formatter computes per-column min/avg/max so the log file is greppable
        /// without needing a parser. The target path is fixed.
        /// </summary>
        public void SendSnapshotResult(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Same gate and message as the other diag endpoints.
            if (!IsEnabled())
            {
                _logger.Trace("/diag/snapshot rejected — DiagEndpointEnabled=false");
                ResponseHelper.SendError(response, 404, "NOT_FOUND",
                    "Diagnostic endpoint disabled. Enable diagnostics.diagEndpointEnabled in zalrerio.json.");
                return;
            }

            // Appending to disk is a write, so read-only clients get 403 after the enabled check.
            if (AccessControl.IsReadOnlyFor(_settings, request))
            {
                ResponseHelper.SendError(response, 403, "FORBIDDEN", "API is in read-only mode");
                return;
            }

            // HttpListenerRequest reports ContentLength64 as -1 when no length is declared, as
            // with chunked bodies, so those are rejected up front. A declared 600,000 bytes
            // exceeds 524,288 and gets 413. Zero passes here but is caught by the empty-body
            // check.
            if (request.ContentLength64 < 0 || request.ContentLength64 > SnapshotMaxBody)
            {
                ResponseHelper.SendError(response, 413, "PAYLOAD_TOO_LARGE",
                    $"Snapshot body must declare ContentLength <= {SnapshotMaxBody} bytes (chunked rejected)");
                return;
            }

            string body;
            // The read is capped at the same limit as the header check. Any read exception becomes
            // a 400.
            try { body = ResponseHelper.ReadRequestBody(request, SnapshotMaxBody); }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Diag snapshot body read failed");
                ResponseHelper.SendError(response, 400, "BAD_REQUEST", "Could not read request body");
                return;
            }

            // Empty or whitespace-only bodies are rejected before any file work.
            if (string.IsNullOrWhiteSpace(body))
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST", "Snapshot body required (page state)");
                return;
            }

            string logDir;
            try
            {
                // With no resolved log path there is nowhere to write, so a 503 asks the caller to
                // retry.
                string lp = _settings?.LogPath;
                if (string.IsNullOrEmpty(lp))
                {
                    ResponseHelper.SendError(response, 503, "LOG_PATH_UNRESOLVED",
                        "Settings.LogPath is not yet resolved — try again after the plugin finishes initializing");
                    return;
                }
                // GetDirectoryName returns an empty string for a bare file name such as
                // "zalrerio.log", and null for a root path. Both end in the 500 below.
                logDir = Path.GetDirectoryName(lp) ?? "";
                if (string.IsNullOrEmpty(logDir))
                {
                    ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Could not resolve log directory");
                    return;
                }
                // Creates any missing directories in the chain and does nothing if they already
                // exist.
                Directory.CreateDirectory(logDir);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Diag snapshot log path resolution failed");
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", "Log directory resolution failed", ex);
                return;
            }

            // The file name is fixed and only the directory comes from settings. Nothing in the
            // request affects the path.
            string target = Path.Combine(logDir, "diag-snapshots.log");

            try
            {
                // Formatting sits inside the write try, so an exception from FormatSnapshot is
                // reported as WRITE_FAILED as well.
                string formatted = FormatSnapshot(body, request);
                // AppendAllText creates the file if it is missing. The encoding emits no
                // byte-order mark, so appended entries carry no BOM bytes.
                File.AppendAllText(target, formatted, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // bytesAppended reports the character count of the formatted text.
                int bytes = formatted.Length;
                ResponseHelper.SendJson(response, 200, new
                {
                    success = true,
                    path = target,
                    bytesAppended = bytes,
                    appendedAt = DateTimeOffset.UtcNow.ToString("o")
                });
                // Logged after the response has been sent.
                _logger.Info("Diag snapshot appended to {Path} ({Bytes} bytes)", target, bytes);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Diag snapshot write failed: {Path}", target);
                ResponseHelper.SendError(response, 500, "WRITE_FAILED",
                    "Could not write snapshot file (see zalrerio.log for details)", ex);
            }
        }

        /// <summary>
        /// Builds a human-readable text entry from a <c>/diag</c> snapshot body.
        /// Layout: a banner with capture timestamp, then a per-column stats block
        /// (min / avg / max / latest), then the raw sample JSON for forensic detail.
        /// If the page sent an unexpected shape, the raw JSON still lets the
        /// operator reconstruct.
        /// </summary>
        private static string FormatSnapshot(string body, HttpListenerRequest request)
        {
            // Layout is a banner, then per-column statistics for the process ring and for the
            // ZalreRio ring, each followed by its raw JSON.
            var sb = new StringBuilder();
            // The banner uses server time at formatting. The body's own capturedAt field is not
            // read.
            string capturedAt = DateTimeOffset.UtcNow.ToString("o");
            // Falls back to "unknown" when no remote endpoint or address is available.
            string remote = request.RemoteEndPoint?.Address?.ToString() ?? "unknown";

            // The leading blank line separates consecutive entries in the appended file.
            sb.AppendLine();
            sb.AppendLine("================================================================");
            sb.AppendLine("Diag Snapshot " + capturedAt);
            sb.AppendLine("Source: " + remote);
            sb.AppendLine("User-Agent: " + (request.UserAgent ?? "-"));

            JsonElement root;
            try
            {
                // Clone copies the root out of the document, so it stays usable after the using
                // block disposes the parsed document.
                using (var doc = JsonDocument.Parse(body))
                {
                    root = doc.RootElement.Clone();
                }
            }
            catch (JsonException jex)
            {
                // Invalid JSON is not rejected. The entry records a warning and the raw body, is
                // appended, and the request still returns 200.
                sb.AppendLine("WARNING: body was not valid JSON (" + jex.Message + ") — raw body follows");
                sb.AppendLine("================================================================");
                sb.AppendLine(body);
                sb.AppendLine();
                return sb.ToString();
            }

            // These defaults apply when the body lacks the fields or they have the wrong type.
            int sampleCount = 0;
            int? logicalProcessors = null;

            JsonElement samplesArr = default;
            bool hasSamples = false;
            // The count comes from the array length, not the body's sampleCount field. A root that
            // is not a JSON object makes TryGetProperty throw, which SendSnapshotResult reports as
            // WRITE_FAILED.
            if (root.TryGetProperty("samples", out var samplesElem) && samplesElem.ValueKind == JsonValueKind.Array)
            {
                samplesArr = samplesElem;
                sampleCount = samplesElem.GetArrayLength();
                hasSamples = true;
            }
            // A non-integer or out-of-range number makes GetInt32 throw, and that also surfaces as
            // WRITE_FAILED.
            if (root.TryGetProperty("logicalProcessors", out var lpElem) && lpElem.ValueKind == JsonValueKind.Number)
            {
                logicalProcessors = lpElem.GetInt32();
            }

            sb.AppendLine($"Samples held: {sampleCount}");
            if (logicalProcessors.HasValue)
                sb.AppendLine($"Logical processors: {logicalProcessors.Value}");
            sb.AppendLine("================================================================");
            sb.AppendLine();

            // Statistics are computed only for a non-empty samples array. Otherwise the whole body
            // is echoed below.
            if (hasSamples && sampleCount > 0)
            {
                // Columns are in display order; CPU% is computed by the page
                // from processorMs deltas, not raw in the server sample.
                foreach (var col in new[]
                {
                    ("cpuPct",     "CPU %",          "%"),
                    ("netInRate",  "Net in",         "KB/s"),
                    ("netOutRate", "Net out",        "KB/s"),
                    ("workingSetMB","Working set",   "MB"),
                    ("privateMB",  "Private bytes",  "MB"),
                    ("threadCount","Threads",        ""),
                    ("handleCount","Handles",        ""),
                    ("gen0Rate",   "GC gen0/min",    "/min"),
                    ("gen1Rate",   "GC gen1/min",    "/min"),
                    ("gen2Rate",   "GC gen2/min",    "/min"),
                })
                {
                    // Per-column accumulators. latest ends as the last numeric value in array
                    // order.
                    double? min = null, max = null, latest = null;
                    double sum = 0;
                    int n = 0;
                    foreach (var sample in samplesArr.EnumerateArray())
                    {
                        // Entries missing the key, or holding null, are skipped. The first page
                        // sample has null rates, so 120 samples typically give n = 119 for cpuPct.
                        if (sample.TryGetProperty(col.Item1, out var v) && v.ValueKind == JsonValueKind.Number)
                        {
                            var d = v.GetDouble();
                            // Non-finite values are excluded so they cannot distort min, max or
                            // the average.
                            if (double.IsNaN(d) || double.IsInfinity(d)) continue;
                            if (min == null || d < min) min = d;
                            if (max == null || d > max) max = d;
                            latest = d;
                            sum += d;
                            n++;
                        }
                    }
                    // A column with no numeric values still gets a line, so every column appears
                    // in each entry.
                    if (n == 0)
                    {
                        sb.AppendLine($"{col.Item2,-14} (no data)");
                        continue;
                    }
                    // For example, values 2, 4 and 9 give min 2, avg 5, max 9 and latest 9.
                    double avg = sum / n;
                    string unit = string.IsNullOrEmpty(col.Item3) ? "" : "  " + col.Item3;
                    // The label is left-aligned in 14 characters and each number right-aligned in
                    // 8 with two decimals, so min 2 prints as "min=    2.00".
                    sb.AppendLine($"{col.Item2,-14} min={min,8:F2}  avg={avg,8:F2}  max={max,8:F2}  latest={latest,8:F2}{unit}");
                }
                sb.AppendLine();
                sb.AppendLine("--- raw samples (JSON) ---");
                // The raw array is appended verbatim after the statistics.
                sb.AppendLine(samplesArr.GetRawText());
                sb.AppendLine();
            }
            else
            {
                // When the samples array is absent or empty, the full body is written instead so
                // nothing sent is lost.
                sb.AppendLine("(no samples in body — page may have been opened too recently)");
                sb.AppendLine();
                sb.AppendLine("--- raw body ---");
                sb.AppendLine(body);
                sb.AppendLine();
            }

            // zalrerioSamples — parallel ring of /diag/zalrerio samples. Each entry
            // is a flat dict keyed by dotted path (rates pre-derived by the page).
            // Aggregated min/avg/max per column for log readability.
            JsonElement mbxArr = default;
            // Stays 0 when the ring is absent, and that 0 still appears in the header below.
            int mbxCount = 0;
            bool hasMbx = false;
            // Keys in these samples are literal dotted strings such as "http.inFlight", which the
            // page uses as property names. TryGetProperty therefore matches them directly, with no
            // nested lookup.
            if (root.TryGetProperty("zalrerioSamples", out var mbxElem) && mbxElem.ValueKind == JsonValueKind.Array)
            {
                mbxArr = mbxElem;
                mbxCount = mbxElem.GetArrayLength();
                hasMbx = true;
            }

            sb.AppendLine("================================================================");
            // The section header is always written, even when there are no samples.
            sb.AppendLine($"ZalreRio-owned (last {mbxCount} samples)");
            sb.AppendLine("================================================================");

            // Same aggregation as the process columns, but over the ZalreRio ring.
            if (hasMbx && mbxCount > 0)
            {
                // Flattened key set mirrors the page's ZALRERIO_METRICS.
                foreach (var col in new[]
                {
                    ("http.inFlight",          "HTTP in-flight",  ""),
                    ("http.totalRequests",     "HTTP req/s",      "/s"),
                    ("http.totalErrors",       "HTTP err/s",      "/s"),
                    ("http.bytesOut",          "HTTP out",        "KB/s"),
                    ("http.bytesIn",           "HTTP in",         "KB/s"),
                    ("ws.clients",             "WS clients",      ""),
                    ("ws.eventsSent",          "WS events/s",     "/s"),
                    ("ws.eventsDropped",       "WS drops",        ""),
                    ("metaClient.outboundRequests", "Meta calls/s", "/s"),
                    ("metaClient.bytesReceived",    "Meta in",     "KB/s"),
                    ("metaClient.bytesSent",        "Meta out",    "KB/s"),
                    ("metaClient.lastLatencyMs",    "Meta last-RTT", "ms"),
                    ("moodCache.entries",       "MoodCache rows", ""),
                    ("moodCache.approxBytes",   "MoodCache KB",   "KB"),
                    ("log.backlogDepth",        "Log backlog",    ""),
                    ("log.totalLines",          "Log lines/s",    "/s"),
                })
                {
                    // Accumulators are reset for each column, with latest taken as the last
                    // numeric value.
                    double? min = null, max = null, latest = null;
                    double sum = 0;
                    int n = 0;
                    // Each entry is looked up by its full dotted key. Null rate values from the
                    // first sample are skipped.
                    foreach (var sample in mbxArr.EnumerateArray())
                    {
                        if (sample.TryGetProperty(col.Item1, out var v) && v.ValueKind == JsonValueKind.Number)
                        {
                            var d = v.GetDouble();
                            // Non-finite values are excluded from the statistics.
                            if (double.IsNaN(d) || double.IsInfinity(d)) continue;
                            if (min == null || d < min) min = d;
                            if (max == null || d > max) max = d;
                            latest = d;
                            sum += d;
                            n++;
                        }
                    }
                    // A column with no numbers prints "(no data)" padded to the wider 16-character
                    // label field.
                    if (n == 0)
                    {
                        sb.AppendLine($"{col.Item2,-16} (no data)");
                        continue;
                    }
                    // For example, 1, 1 and 4 req/s give avg 2.00.
                    double avg = sum / n;
                    string unit = string.IsNullOrEmpty(col.Item3) ? "" : "  " + col.Item3;
                    // Labels are padded to 16 characters because labels such as "MoodCache rows"
                    // and "Meta last-RTT" are longer than in the process block.
                    sb.AppendLine($"{col.Item2,-16} min={min,8:F2}  avg={avg,8:F2}  max={max,8:F2}  latest={latest,8:F2}{unit}");
                }
                sb.AppendLine();
                sb.AppendLine("--- raw zalrerio samples (JSON) ---");
                // The raw ZalreRio samples are appended verbatim after the statistics.
                sb.AppendLine(mbxArr.GetRawText());
                sb.AppendLine();
            }
            else
            {
                // Written when the ring is missing or empty.
                sb.AppendLine("(no zalrerio samples in body)");
                sb.AppendLine();
            }

            // The caller appends this whole string in one call.
            return sb.ToString();
        }

        /// <summary>
        /// GET /diag — serves the single-page HTML diag viewer. Static content;
        /// the page polls /diag/perf and /diag/zalrerio and renders inline SVG
        /// sparklines. Gated behind the same DiagEndpointEnabled flag.
        /// </summary>
        public void SendPage(HttpListenerResponse response)
        {
            // Same gate and message as the JSON endpoints.
            if (!IsEnabled())
            {
                _logger.Trace("/diag rejected — DiagEndpointEnabled=false");
                ResponseHelper.SendError(response, 404, "NOT_FOUND",
                    "Diagnostic endpoint disabled. Enable diagnostics.diagEndpointEnabled in zalrerio.json.");
                return;
            }
            // The constant page text is encoded to UTF-8 on every request.
            try
            {
                ResponseHelper.SendBinary(response, Encoding.UTF8.GetBytes(Html), "text/html; charset=utf-8");
            }
            catch (Exception ex)
            {
                // A failure is only logged. No error response is written from here.
                _logger.Error(ex, "DiagHandler.SendPage failed");
            }
        }

        /// <summary>
        /// The page builds one card per metric and polls both endpoints every 1000 ms with
        /// independent fetches, so a failure in one does not stop the other. Each ring keeps at
        /// most 120 entries, dropping the oldest. CPU% is the processorMs delta divided by the
        /// elapsed milliseconds, times 100, divided by logicalProcessors: 500 ms over 1000 ms on 4
        /// cores gives 12.5%. Rates are clamped at zero and are null for the first sample. The
        /// snapshot posts the "samples" and "zalrerioSamples" arrays that FormatSnapshot reads.
        /// </summary>
        private const string Html = @"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>/diag — ZalreRio</title>
<style>
  body { font: 13px/1.4 -apple-system, ""Segoe UI"", Roboto, Arial, sans-serif; margin: 0; padding: 16px; background: #0e0f12; color: #d6d8de; }
  h1 { font-size: 14px; font-weight: 600; margin: 0 0 4px; letter-spacing: 0.04em; text-transform: uppercase; color: #9aa0a8; display: inline-block; }
  .sub { font-size: 11px; color: #6b7078; margin-bottom: 16px; }
  .toolbar { display: inline-block; margin-left: 16px; vertical-align: 2px; }
  button#snap { background: #232730; border: 1px solid #2f3540; color: #d6d8de; font: inherit; font-size: 11px; padding: 4px 10px; border-radius: 4px; cursor: pointer; letter-spacing: 0.04em; }
  button#snap:hover { background: #2c313a; border-color: #4b9eff; }
  button#snap:disabled { opacity: 0.5; cursor: default; }
  .snap-status { font-size: 11px; color: #6b7078; margin-left: 10px; }
  .snap-status.ok { color: #6cd17a; }
  .snap-status.err { color: #ff6464; }
  .row-heading { font-size: 11px; text-transform: uppercase; letter-spacing: 0.06em; color: #6b7078; margin: 18px 0 6px; }
  .row-heading:first-of-type { margin-top: 4px; }
  .row { display: grid; grid-template-columns: 1fr; gap: 8px; max-width: 720px; }
  .card { background: #16181d; border: 1px solid #232730; border-radius: 6px; padding: 10px 12px; display: grid; grid-template-columns: 140px 1fr 90px; gap: 12px; align-items: center; }
  .label { font-size: 11px; text-transform: uppercase; letter-spacing: 0.06em; color: #9aa0a8; }
  .val   { font-variant-numeric: tabular-nums; font-size: 13px; text-align: right; color: #e8eaef; }
  .val .unit { color: #6b7078; font-size: 10px; margin-left: 3px; }
  svg { width: 100%; height: 32px; display: block; }
  svg path { fill: none; stroke: #4b9eff; stroke-width: 1.5; }
  svg.warn path { stroke: #f4b740; }
  svg.bad path  { stroke: #ff6464; }
  .err { color: #ff6464; font-size: 11px; margin-top: 8px; }
  .meta { color: #6b7078; font-size: 10px; margin-top: 12px; }
</style>
</head>
<body>
<h1>/diag</h1>
<div class=""toolbar""><button id=""snap"" type=""button"" title=""Append the current ring buffer to diag-snapshots.log"">Snapshot</button><span class=""snap-status"" id=""snapStatus""></span></div>
<div class=""sub"" id=""sub"">Two scopes side by side. Top row is the whole MusicBee.exe process — net in/out is system-wide across all NICs. Bottom row is ZalreRio-only counters maintained inside the plugin. 1 Hz, last 2 minutes — sampled while open, forgotten on close.</div>
<div class=""row-heading"">MusicBee process</div>
<div class=""row"" id=""row""></div>
<div class=""row-heading"">ZalreRio-owned</div>
<div class=""row"" id=""rowZalrerio""></div>
<div class=""err"" id=""err""></div>
<div class=""meta"" id=""meta""></div>
<script>
(function () {
  var METRICS = [
    { key: 'cpuPct',     label: 'CPU %',          unit: '%',   warn: 30,    bad: 60 },
    { key: 'netInRate',  label: 'Net in',         unit: 'KB/s' },
    { key: 'netOutRate', label: 'Net out',        unit: 'KB/s' },
    { key: 'workingSetMB', label: 'Working set',  unit: 'MB' },
    { key: 'privateMB',  label: 'Private bytes',  unit: 'MB' },
    { key: 'threadCount', label: 'Threads',       unit: '' },
    { key: 'handleCount', label: 'Handles',       unit: '' },
    { key: 'gen0Rate',   label: 'GC gen0 / min',  unit: '/min' },
    { key: 'gen1Rate',   label: 'GC gen1 / min',  unit: '/min' },
    { key: 'gen2Rate',   label: 'GC gen2 / min',  unit: '/min' }
  ];

  // ZalreRio-owned metrics. 'rate' key marks counters whose latest value is
  // derived as (current - prev) / dtSec, so the tile shows req/s rather than
  // monotonic totals. 'div' = scale factor applied after the rate divide
  // (1024 -> KB/s, 1 -> /s). Non-rate metrics show curr.<key> directly.
  var ZALRERIO_METRICS = [
    { key: 'http.inFlight',         label: 'HTTP in-flight',  unit: '',     warn: 4,    bad: 16 },
    { key: 'http.totalRequests',    label: 'HTTP req/s',      unit: '/s',   rate: true,  div: 1,    warn: 50,   bad: 200 },
    { key: 'http.totalErrors',      label: 'HTTP err/s',      unit: '/s',   rate: true,  div: 1,    warn: 0.1,  bad: 1 },
    { key: 'http.bytesOut',         label: 'HTTP out',        unit: 'KB/s', rate: true,  div: 1024 },
    { key: 'http.bytesIn',          label: 'HTTP in',         unit: 'KB/s', rate: true,  div: 1024 },
    { key: 'ws.clients',            label: 'WS clients',      unit: '' },
    { key: 'ws.eventsSent',         label: 'WS events/s',     unit: '/s',   rate: true,  div: 1 },
    { key: 'ws.eventsDropped',      label: 'WS drops',        unit: '' },
    { key: 'metaClient.outboundRequests', label: 'Meta calls/s', unit: '/s', rate: true, div: 1 },
    { key: 'metaClient.bytesReceived',    label: 'Meta in',     unit: 'KB/s', rate: true, div: 1024 },
    { key: 'metaClient.bytesSent',        label: 'Meta out',    unit: 'KB/s', rate: true, div: 1024 },
    { key: 'metaClient.lastLatencyMs',    label: 'Meta last-RTT', unit: 'ms', warn: 200,  bad: 1000 },
    { key: 'moodCache.entries',     label: 'MoodCache rows',  unit: '' },
    { key: 'moodCache.approxBytes', label: 'MoodCache KB',    unit: 'KB',   div: 1024 },
    { key: 'log.backlogDepth',      label: 'Log backlog',     unit: '',     warn: 100,  bad: 1000 },
    { key: 'log.totalLines',        label: 'Log lines/s',     unit: '/s',   rate: true, div: 1 }
  ];

  var RING = 120; // 120 s history
  var samples = [];           // /diag/perf ring
  var zalrerioSamples = [];     // /diag/zalrerio ring (parallel)
  var prev = null;
  var prevZalrerio = null;
  var row = document.getElementById('row');
  var rowZalrerio = document.getElementById('rowZalrerio');
  var err = document.getElementById('err');
  var meta = document.getElementById('meta');
  var cards = {};
  var zalrerioCards = {};

  // Walk dotted path 'a.b.c' on obj, return value or null.
  function getNested(obj, path) {
    if (!obj) return null;
    var parts = path.split('.');
    var v = obj;
    for (var i = 0; i < parts.length; i++) {
      if (v == null) return null;
      v = v[parts[i]];
    }
    return v;
  }

  METRICS.forEach(function (m) {
    var card = document.createElement('div');
    card.className = 'card';
    card.innerHTML = '<div class=""label"">' + m.label + '</div>' +
                     '<svg viewBox=""0 0 120 32"" preserveAspectRatio=""none""><path d=""""/></svg>' +
                     '<div class=""val""><span class=""num"">—</span><span class=""unit"">' + (m.unit || '') + '</span></div>';
    row.appendChild(card);
    cards[m.key] = { card: card, svg: card.querySelector('svg'), path: card.querySelector('svg path'), num: card.querySelector('.num') };
  });

  ZALRERIO_METRICS.forEach(function (m) {
    var card = document.createElement('div');
    card.className = 'card';
    card.innerHTML = '<div class=""label"">' + m.label + '</div>' +
                     '<svg viewBox=""0 0 120 32"" preserveAspectRatio=""none""><path d=""""/></svg>' +
                     '<div class=""val""><span class=""num"">—</span><span class=""unit"">' + (m.unit || '') + '</span></div>';
    rowZalrerio.appendChild(card);
    zalrerioCards[m.key] = { card: card, svg: card.querySelector('svg'), path: card.querySelector('svg path'), num: card.querySelector('.num') };
  });

  function fmtNumber(v) {
    if (v == null || isNaN(v)) return '—';
    if (v >= 1000) return v.toFixed(0);
    if (v >= 100)  return v.toFixed(0);
    if (v >= 10)   return v.toFixed(1);
    return v.toFixed(2);
  }

  function drawSpark(svgEl, pathEl, values) {
    if (!values.length) { pathEl.setAttribute('d', ''); return; }
    var min = Infinity, max = -Infinity;
    for (var i = 0; i < values.length; i++) {
      var v = values[i];
      if (v == null || isNaN(v)) continue;
      if (v < min) min = v;
      if (v > max) max = v;
    }
    if (min === Infinity) { pathEl.setAttribute('d', ''); return; }
    var range = max - min;
    if (range < 1e-9) range = 1;
    var w = 120, h = 32;
    var n = Math.max(values.length, 2);
    var d = '';
    for (var j = 0; j < values.length; j++) {
      var x = (j / (RING - 1)) * w;
      var v2 = values[j];
      var y = (v2 == null || isNaN(v2)) ? h : (h - ((v2 - min) / range) * h);
      d += (j === 0 ? 'M' : 'L') + x.toFixed(2) + ',' + y.toFixed(2);
    }
    pathEl.setAttribute('d', d);
  }

  function deriveRates(curr, prev) {
    if (!prev) {
      return { cpuPct: null, netInRate: null, netOutRate: null,
               gen0Rate: null, gen1Rate: null, gen2Rate: null };
    }
    var dtMs = Math.max(1, curr.ts - prev.ts);
    var dtSec = dtMs / 1000;
    var dtMin = dtMs / 60000;
    var procDeltaMs = curr.processorMs - prev.processorMs;
    var cpuPct = (procDeltaMs / dtMs) * 100 / Math.max(1, curr.logicalProcessors);
    return {
      cpuPct:     Math.max(0, cpuPct),
      netInRate:  Math.max(0, (curr.bytesIn  - prev.bytesIn)  / dtSec / 1024),
      netOutRate: Math.max(0, (curr.bytesOut - prev.bytesOut) / dtSec / 1024),
      gen0Rate:   Math.max(0, (curr.gen0 - prev.gen0) / dtMin),
      gen1Rate:   Math.max(0, (curr.gen1 - prev.gen1) / dtMin),
      gen2Rate:   Math.max(0, (curr.gen2 - prev.gen2) / dtMin)
    };
  }

  function tick() {
    // /diag/perf — MusicBee process row
    fetch('/diag/perf', { cache: 'no-store' })
      .then(function (r) { if (!r.ok) throw new Error('HTTP ' + r.status); return r.json(); })
      .then(function (curr) {
        err.textContent = '';
        var rates = deriveRates(curr, prev);
        var merged = Object.assign({}, curr, rates);
        samples.push(merged);
        while (samples.length > RING) samples.shift();
        prev = curr;

        METRICS.forEach(function (m) {
          var values = samples.map(function (s) { return s[m.key]; });
          var latest = values[values.length - 1];
          var c = cards[m.key];
          c.num.textContent = fmtNumber(latest);
          c.svg.classList.remove('warn', 'bad');
          if (m.warn != null && latest != null) {
            if (latest >= m.bad)  c.svg.classList.add('bad');
            else if (latest >= m.warn) c.svg.classList.add('warn');
          }
          drawSpark(c.svg, c.path, values);
        });
        meta.textContent = 'samples held: ' + samples.length + '/' + RING +
                           ' · cores: ' + curr.logicalProcessors +
                           ' · last fetch: ' + new Date(curr.ts).toLocaleTimeString();
      })
      .catch(function (e) { err.textContent = 'fetch failed: ' + e.message; });

    // /diag/zalrerio — ZalreRio-owned row (parallel; failures don't block process row)
    fetch('/diag/zalrerio', { cache: 'no-store' })
      .then(function (r) { if (!r.ok) throw new Error('HTTP ' + r.status); return r.json(); })
      .then(function (curr) {
        var dtSec = prevZalrerio ? Math.max(0.001, (curr.ts - prevZalrerio.ts) / 1000) : 1;
        // Derive rate fields per ZALRERIO_METRICS def — counters are monotonic
        // longs from server, so (curr - prev) / dt yields per-sec rate.
        var derived = {};
        ZALRERIO_METRICS.forEach(function (m) {
          var v = getNested(curr, m.key);
          if (m.rate) {
            var p = prevZalrerio ? getNested(prevZalrerio, m.key) : null;
            if (p == null || v == null) {
              derived[m.key] = null;
            } else {
              derived[m.key] = Math.max(0, (v - p) / dtSec) / (m.div || 1);
            }
          } else {
            derived[m.key] = (v == null) ? null : (v / (m.div || 1));
          }
        });
        derived.__ts = curr.ts;
        zalrerioSamples.push(derived);
        while (zalrerioSamples.length > RING) zalrerioSamples.shift();
        prevZalrerio = curr;

        ZALRERIO_METRICS.forEach(function (m) {
          var values = zalrerioSamples.map(function (s) { return s[m.key]; });
          var latest = values[values.length - 1];
          var c = zalrerioCards[m.key];
          c.num.textContent = fmtNumber(latest);
          c.svg.classList.remove('warn', 'bad');
          if (m.warn != null && latest != null) {
            if (latest >= m.bad)  c.svg.classList.add('bad');
            else if (latest >= m.warn) c.svg.classList.add('warn');
          }
          drawSpark(c.svg, c.path, values);
        });
      })
      .catch(function (e) { /* silent — process row still updates */ });
  }

  // Snapshot button — POSTs the current ring + a small header to /diag/snapshot.
  // Server appends a formatted entry to diag-snapshots.log and replies with the
  // file path. Status text shows the path for ~6s on success, error for longer.
  var snapBtn = document.getElementById('snap');
  var snapStatus = document.getElementById('snapStatus');
  if (snapBtn) {
    snapBtn.addEventListener('click', function () {
      if (snapBtn.disabled) return;
      snapBtn.disabled = true;
      snapStatus.className = 'snap-status';
      snapStatus.textContent = 'saving…';
      var body = JSON.stringify({
        capturedAt: new Date().toISOString(),
        logicalProcessors: prev ? prev.logicalProcessors : null,
        sampleCount: samples.length,
        ringMaxSize: RING,
        samples: samples,
        zalrerioSampleCount: zalrerioSamples.length,
        zalrerioSamples: zalrerioSamples
      });
      fetch('/diag/snapshot', {
        method: 'POST',
        headers: { 'Content-Type': 'application/json' },
        body: body
      })
        .then(function (r) { return r.json().then(function (j) { return { ok: r.ok, body: j }; }); })
        .then(function (res) {
          if (res.ok && res.body && res.body.success) {
            snapStatus.className = 'snap-status ok';
            snapStatus.textContent = 'saved → ' + (res.body.path || 'diag-snapshots.log');
            setTimeout(function () { snapStatus.textContent = ''; snapStatus.className = 'snap-status'; }, 6000);
          } else {
            var err = (res.body && (res.body.error || res.body.message)) || ('HTTP failure');
            snapStatus.className = 'snap-status err';
            snapStatus.textContent = 'failed: ' + err;
          }
        })
        .catch(function (e) {
          snapStatus.className = 'snap-status err';
          snapStatus.textContent = 'failed: ' + (e && e.message ? e.message : 'fetch error');
        })
        .then(function () { snapBtn.disabled = false; });
    });
  }

  tick();
  setInterval(tick, 1000);
})();
</script>
</body>
</html>
";
    }
}

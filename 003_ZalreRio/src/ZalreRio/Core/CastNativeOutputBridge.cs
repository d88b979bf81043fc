/*
 * Publishes a versioned, read-only dictionary of delegates into a named AppDomain data slot, so
 * another component loaded in the same process can find it, check it with TryValidate and call
 * through it without sharing types beyond delegates and primitive values. Each delegate in the
 * dictionary is a wrapper that takes a process-wide lock, checks that its Publication is still the
 * one in the slot, and only then starts the underlying work. It checks again after the work
 * finishes and copies any returned status into a snapshot of primitive values. Disposing a
 * Publication, or publishing a newer one, makes every older wrapper refuse further calls.
 * CastPlaybackSnapshot holds one validated playback observation and extrapolates its position from
 * elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace ZalreRio.Core
{
    /// <summary>
    /// Safe in-process interface implemented by a compatible ZalreRio.
    /// A second managed copy of ZalreRio must never be loaded.
    /// </summary>
    public static class CastNativeOutputBridge
    {
        public const string SlotName = "DORVELOR.ZalreRio.CastNative.v1";
        public const string OutputDeviceName = "MBXCast (Dedicated)";
        public const int Version = 2;

        /// <summary>
        /// The lock object is an interned string, so any code in the process that interns the same
        /// text locks the same instance, without needing a shared field.
        /// </summary>
        private static object Gate { get { return string.Intern(SlotName + ".gate"); } }

        public static string DiagnosticText(string text, int limit = 32 * 1024)
        {
            if (text == null) return "";
            string bounded = Regex.Replace(text, @"https?://[^\s""'<>]+", match => { Uri uri; return Uri.TryCreate(match.Value, UriKind.Absolute, out uri) ? uri.GetLeftPart(UriPartial.Authority).Replace(uri.UserInfo + "@", "") + uri.AbsolutePath : "[url]"; }, RegexOptions.IgnoreCase);
            // Line breaks are escaped so that one diagnostic message always stays on one log line.
            bounded = bounded.Replace("\r", "\\r").Replace("\n", "\\n");
            // The limit applies after URL reduction and escaping, and the " [truncated]" marker is
            // appended beyond it, so the result can be slightly longer than the limit.
            return bounded.Length <= limit ? bounded : bounded.Substring(0, limit) + " [truncated]";
        }

        public static IReadOnlyDictionary<string, object> Current
        {
            // Returns null when the slot is empty or holds anything that is not a read-only
            // string-keyed dictionary.
            get { return AppDomain.CurrentDomain.GetData(SlotName) as IReadOnlyDictionary<string, object>; }
        }

        public static string NormalizeStoragePath(string path)
        {
            // Relative, null and blank paths are rejected before resolution, so GetFullPath never
            // resolves them against the current directory.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new ArgumentException("MusicBee's absolute storage path is required.", "path");
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            // Trailing separators are trimmed so that "C:\Data\" and "C:\Data" compare equal. A
            // bare root such as "C:\" is kept whole, because trimming it would produce a
            // drive-relative path.
            return full.Length == root.Length ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static bool TryValidate(IReadOnlyDictionary<string, object> descriptor, string storagePath, out string reason)
        {
            // The "unavailable" reason is set first, so the null-descriptor exit returns it
            // without assigning anything else.
            reason = "ZalreRio is unavailable. Enable a compatible ZalreRio plugin in this MusicBee instance.";
            if (descriptor == null) return false;
            object version;
            // The version must equal this class's Version exactly, and each required delegate must
            // have exactly the published delegate type. The optional keys (playback, follow,
            // trace, and the others) are not checked here, so callers must test for their presence
            // themselves.
            if (!descriptor.TryGetValue("version", out version) || !(version is int) || (int)version != Version ||
                !descriptor.TryGetValue("generation", out object generation) || !(generation is string generationText) || string.IsNullOrWhiteSpace(generationText) ||
                !descriptor.TryGetValue("storagePath", out object slotPath) || !(slotPath is string path) ||
                !descriptor.TryGetValue("read", out object read) || !(read is Func<IReadOnlyDictionary<string, object>>) ||
                !descriptor.TryGetValue("open", out object open) || !(open is Func<Task>) ||
                !descriptor.TryGetValue("change", out object change) || !(change is Func<string, string, Task<IReadOnlyDictionary<string, object>>>) ||
                !descriptor.TryGetValue("refresh", out object refresh) || !(refresh is Func<Task<IReadOnlyDictionary<string, object>>>) ||
                !descriptor.TryGetValue("control", out object control) || !(control is Func<string, string, double, Task<IReadOnlyDictionary<string, object>>>))
            {
                reason = "The ZalreRio native Cast interface is incompatible. Update ZalreRio and MBXCast together.";
                return false;
            }
            try
            {
                // Both paths are normalized and compared case-insensitively. If either path is
                // invalid, the exceptions below fall through to the "another instance" reason
                // instead of escaping.
                if (string.Equals(NormalizeStoragePath(path), NormalizeStoragePath(storagePath), StringComparison.OrdinalIgnoreCase))
                {
                    reason = null;
                    return true;
                }
            }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
            catch (PathTooLongException) { }
            reason = "The Cast interface belongs to another MusicBee instance.";
            return false;
        }
        /// <summary>
        /// Publishes only revocable, non-serializable wrappers. The descriptor
        /// contains no credential and no provider instance.
        /// </summary>
        public static Publication Publish(
            string storagePath,
            Func<IReadOnlyDictionary<string, object>> read,
            Func<Task> open,
            Func<string, string, Task<IReadOnlyDictionary<string, object>>> change,
            Func<Task<IReadOnlyDictionary<string, object>>> refresh,
            Action<string> log = null,
            Func<string, string, string, string, long, Task<IReadOnlyDictionary<string, object>>> playback = null,
            Func<Task> configureConnection = null,
            Func<string, string, string, long, Task<IReadOnlyDictionary<string, object>>> follow = null,
            Func<string, string, double, Task<IReadOnlyDictionary<string, object>>> control = null,
            Action<string> trace = null,
            Func<string, string, Task<IReadOnlyDictionary<string, object>>> preferred = null,
            Func<string> effectiveLogLevel = null,
            Func<string, string, string, string, long, int, Task<IReadOnlyDictionary<string, object>>> playbackForItem = null)
        {
            // Publishing has a side effect, because the constructor writes the slot. The
            // constructor throws ArgumentNullException for a null read, open, change, refresh or
            // control, so control must be supplied even though it defaults to null here.
            return new Publication(storagePath, read, open, change, refresh, log, playback, configureConnection, follow, control, trace, preferred, effectiveLogLevel, playbackForItem);
        }

        /// <summary>
        /// One live registration in the slot, whose wrappers stay bound to this instance. A later
        /// Publication replaces it in the slot, after which this one's wrappers throw instead of
        /// running.
        /// </summary>
        public sealed class Publication : IDisposable
        {
            private readonly Func<IReadOnlyDictionary<string, object>> _read;
            private readonly Func<Task> _open;
            private readonly Func<string, string, Task<IReadOnlyDictionary<string, object>>> _change;
            private readonly Func<Task<IReadOnlyDictionary<string, object>>> _refresh;
            private readonly Func<string, string, double, Task<IReadOnlyDictionary<string, object>>> _control;
            private readonly Action<string> _log;
            private readonly IReadOnlyDictionary<string, object> _descriptor;
            /// <summary>
            /// Set once, under Gate, by Dispose and never cleared, so a disposed Publication can
            /// never become current again.
            /// </summary>
            private bool _closed;

            /// <summary>
            /// A fresh 32-hex-digit GUID for each Publication, stamped into every snapshot and log
            /// line so that results can be matched to the registration that produced them.
            /// </summary>
            public string Generation { get; }

            public bool IsCurrent
            {
                // Current only if not disposed and the slot still holds this exact dictionary
                // instance. An equal but different dictionary does not count.
                get { lock (Gate) return !_closed && ReferenceEquals(Current, _descriptor); }
            }

            internal Publication(
                string storagePath,
                Func<IReadOnlyDictionary<string, object>> read,
                Func<Task> open,
                Func<string, string, Task<IReadOnlyDictionary<string, object>>> change,
                Func<Task<IReadOnlyDictionary<string, object>>> refresh,
                Action<string> log,
                Func<string, string, string, string, long, Task<IReadOnlyDictionary<string, object>>> playback,
                Func<Task> configureConnection,
                Func<string, string, string, long, Task<IReadOnlyDictionary<string, object>>> follow,
                Func<string, string, double, Task<IReadOnlyDictionary<string, object>>> control,
                Action<string> trace,
                Func<string, string, Task<IReadOnlyDictionary<string, object>>> preferred,
                Func<string> effectiveLogLevel,
                Func<string, string, string, string, long, int, Task<IReadOnlyDictionary<string, object>>> playbackForItem)
            {
                Generation = Guid.NewGuid().ToString("N");
                _read = read ?? throw new ArgumentNullException("read");
                _open = open ?? throw new ArgumentNullException("open");
                _change = change ?? throw new ArgumentNullException("change");
                _refresh = refresh ?? throw new ArgumentNullException("refresh");
                _control = control ?? throw new ArgumentNullException("control");
                _log = log;
                // The dictionary stores delegates to this instance's checking wrappers rather than
                // the caller's delegates, so every entry point goes through the currency check.
                var values = new Dictionary<string, object>
                {
                    ["version"] = Version,
                    ["storagePath"] = NormalizeStoragePath(storagePath),
                    ["generation"] = Generation,
                    ["read"] = (Func<IReadOnlyDictionary<string, object>>)Read,
                    ["open"] = (Func<Task>)OpenAsync,
                    ["change"] = (Func<string, string, Task<IReadOnlyDictionary<string, object>>>)ChangeAsync,
                    ["refresh"] = (Func<Task<IReadOnlyDictionary<string, object>>>)(() => RunAsync(_refresh, "refresh")),
                };
                values["control"] = new Func<string, string, double, Task<IReadOnlyDictionary<string, object>>>((action, expectedSession, value) =>
                {
                    // Control is limited to five actions; any other name throws before the
                    // underlying delegate runs.
                    if (action != "stop" && action != "release" && action != "volume" && action != "mute" && action != "arm") throw new ArgumentOutOfRangeException("action");
                    // Volume must lie in [0, 1]; NaN is tested explicitly because NaN fails both
                    // range comparisons. For example, ("volume", "s1", 1.5) throws here.
                    if (action == "volume" && (double.IsNaN(value) || value < 0 || value > 1)) throw new ArgumentOutOfRangeException("value");
                    if (action == "arm" && value != 0 && value != 1) throw new ArgumentOutOfRangeException("value");
                    // Every action except "arm" needs the session the caller last saw, so a
                    // control cannot be sent without first reading status.
                    if (action != "arm" && string.IsNullOrWhiteSpace(expectedSession)) throw new ArgumentException("Refresh Cast status before sending a control.", "expectedSession");
                    return RunAsync(() => _control.Invoke(action, expectedSession, value), "control " + action);
                });
                // The optional entries are added only when their delegates are supplied, so
                // consumers must treat a missing key as "feature not offered".
                if (playback != null)
                    values["playback"] = new Func<string, string, string, string, long, Task<IReadOnlyDictionary<string, object>>>(
                        (action, session, request, source, position) => RunAsync(() => playback(action, session, request, source, position), "playback " + action));
                if (configureConnection != null)
                    values["configureConnection"] = new Func<Task>(() => RunUiActionAsync(configureConnection, "connection settings"));
                if (playbackForItem != null)
                    values["playbackForItem"] = new Func<string, string, string, string, long, int, Task<IReadOnlyDictionary<string, object>>>(
                        (action, session, request, source, position, item) => RunAsync(() => playbackForItem(action, session, request, source, position, item), "playback " + action + "; session=" + session + "; request=" + request + "; expectedItem=" + item));
                if (follow != null)
                    values["follow"] = new Func<string, string, string, long, Task<IReadOnlyDictionary<string, object>>>(
                        (phase, session, request, item) => {
                            // Follow accepts only the two phases "prepare" and "apply".
                            if (phase != "prepare" && phase != "apply") throw new ArgumentOutOfRangeException("phase");
                            return RunAsync(() => follow(phase, session, request, item), "follow " + phase + "; session=" + session + "; request=" + request + "; item=" + item);
                        });
                if (trace != null)
                    values["trace"] = new Action<string>(message => { if (!IsCurrent) return; try { trace(message); } catch { } });
                if (effectiveLogLevel != null)
                    values["effectiveLogLevel"] = new Func<string>(() => { if (!IsCurrent) return null; try { string level = effectiveLogLevel(); return IsCurrent ? level : null; } catch { return null; } });
                if (preferred != null)
                    values["preferred"] = new Func<string, string, Task<IReadOnlyDictionary<string, object>>>(
                        (action, body) => {
                            if (action != "startup" && action != "shutdown" && action != "suppress" && action != "configure" && action != "receivers" && action != "default-restored" && action != "play-intent") throw new ArgumentOutOfRangeException("action");
                            // The request body must be non-null and at most 8192 characters,
                            // checked after the action name.
                            if (body == null || body.Length > 8192) throw new ArgumentException("Invalid preferred speaker request.");
                            return RunAsync(() => preferred(action, body), "preferred speaker " + action);
                        });
                _descriptor = new ReadOnlyDictionary<string, object>(values);
                // Setting the slot replaces any earlier descriptor, which at once makes the
                // earlier Publication not current. That Publication's Dispose then leaves this one
                // in place, because it clears the slot only when it still owns it.
                lock (Gate) AppDomain.CurrentDomain.SetData(SlotName, _descriptor);
                Trace("native Cast bridge published generation=" + Generation);
            }

            /// <summary>
            /// Must be called while holding Gate, so that the slot and _closed cannot change
            /// between the check and the work it guards.
            /// </summary>
            private void RequireCurrent()
            {
                if (_closed || !ReferenceEquals(Current, _descriptor)) throw new InvalidOperationException("ZalreRio changed or closed. Refresh Cast status before trying again.");
            }

            private IReadOnlyDictionary<string, object> Read()
            {
                // The synchronous read runs entirely under Gate, so a concurrent Dispose waits
                // until the read finishes.
                lock (Gate)
                {
                    RequireCurrent();
                    return Snapshot(_read());
                }
            }

            /// <summary>
            /// Only null, string, bool, int, long and double values pass, so no reference into the
            /// provider's objects reaches the consumer. A null source or any other value type
            /// throws.
            /// </summary>
            private IReadOnlyDictionary<string, object> Snapshot(IReadOnlyDictionary<string, object> source)
            {
                if (source == null) throw new InvalidOperationException("Cast status is unavailable.");
                var copyValues = new Dictionary<string, object>();
                foreach (var pair in source)
                {
                    if (pair.Value != null && !(pair.Value is string) && !(pair.Value is bool) && !(pair.Value is int) && !(pair.Value is long) && !(pair.Value is double))
                        throw new InvalidOperationException("Cast status contains an incompatible value.");
                    copyValues.Add(pair.Key, pair.Value);
                }
                // The generation and available keys are written last and overwrite any same-named
                // keys from the source.
                copyValues["generation"] = Generation;
                copyValues["available"] = true;
                return new ReadOnlyDictionary<string, object>(copyValues);
            }

            private Task OpenAsync()
            {
                return RunUiActionAsync(_open, "open");
            }

            /// <summary>
            /// Same sequence as RunAsync, for actions that return no status.
            /// </summary>
            private async Task RunUiActionAsync(Func<Task> action, string name)
            {
                try
                {
                    Task work;
                    lock (Gate)
                    {
                        RequireCurrent();
                        // The action is started under Gate, but its task is awaited outside the
                        // lock.
                        work = action();
                    }
                    await work.ConfigureAwait(false);
                    // The second check runs after the work completes. If the publication was
                    // disposed or replaced during the await, the caller gets
                    // InvalidOperationException even though the work itself finished.
                    lock (Gate)
                    {
                        RequireCurrent();
                    }
                    Trace("native Cast bridge " + name + " returned generation=" + Generation);
                }
                catch (Exception ex)
                {
                    Trace("native Cast bridge " + name + " unavailable; generation=" + Generation + "; " + ex);
                    // The failure is logged with its generation and then rethrown unchanged, so
                    // callers see the original exception.
                    throw;
                }
            }

            private Task<IReadOnlyDictionary<string, object>> ChangeAsync(string mode, string policy)
            {
                // Mode and policy are checked against fixed lists before the lock is taken or any
                // work starts.
                if (mode != "shared" && mode != "dedicated") throw new ArgumentOutOfRangeException("mode");
                if (policy != "fifo" && policy != "lifo" && policy != "always-tail") throw new ArgumentOutOfRangeException("policy");
                return RunAsync(() => _change(mode, policy), "change mode=" + mode + " policy=" + policy);
            }

            private async Task<IReadOnlyDictionary<string, object>> RunAsync(Func<Task<IReadOnlyDictionary<string, object>>> action, string name)
            {
                try
                {
                    Task<IReadOnlyDictionary<string, object>> work;
                    IReadOnlyDictionary<string, object> result;
                    lock (Gate)
                    {
                        RequireCurrent();
                        work = action();
                    }
                    // Do not hold our process lock while a Cast device connection
                    // or a MusicBee Invoke call could block. Shutdown remains
                    // immediate and prevents the late wrapper from returning.
                    result = await work.ConfigureAwait(false);
                    lock (Gate)
                    {
                        RequireCurrent();
                        // The result is copied while Gate is held and after the second check, so a
                        // snapshot is never produced for a revoked publication.
                        result = Snapshot(result);
                    }
                    Trace("native Cast bridge " + name + " returned generation=" + Generation);
                    return result;
                }
                catch (Exception ex)
                {
                    Trace("native Cast bridge " + name + " unavailable; generation=" + Generation + "; " + ex);
                    throw;
                }
            }

            /// <summary>
            /// Dispose can be called more than once; only the first call marks the publication
            /// closed and logs the revocation.
            /// </summary>
            public void Dispose()
            {
                lock (Gate)
                {
                    if (_closed) return;
                    _closed = true;
                    // The slot is cleared only if it still holds this descriptor, so disposing an
                    // older Publication never removes a newer one.
                    if (ReferenceEquals(Current, _descriptor)) AppDomain.CurrentDomain.SetData(SlotName, null);
                }
                Trace("native Cast bridge revoked generation=" + Generation);
            }

            private void Trace(string message)
            {
                // Messages are bounded and stripped of URL details by DiagnosticText, and any
                // exception from the log callback is swallowed, so logging cannot change the
                // outcome of a bridge call.
                try { if (_log != null) _log(DiagnosticText(message)); } catch { }
            }
        }
    }

    /// <summary>
    /// An immutable playback observation. The constructor validates every field, so any instance
    /// that exists holds a valid session, a positive item id and non-negative times.
    /// </summary>
    public sealed class CastPlaybackSnapshot
    {
        public string SessionId { get; }
        public int ItemId { get; }
        public int? NativeIndex { get; }
        public long PositionMs { get; }
        public long DurationMs { get; }
        public long CueStartMs { get; }

        public CastPlaybackSnapshot(string sessionId, int itemId, long positionMs, long durationMs, int? nativeIndex = null, long cueStartMs = 0)
        {
            // The session must be non-blank and at most 128 characters, the same rule ValidSession
            // exposes to other callers.
            if (!ValidSession(sessionId)) throw new ArgumentException("A Cast playback observation needs its session.", "sessionId");
            if (itemId <= 0) throw new ArgumentOutOfRangeException("itemId");
            if (positionMs < 0) throw new ArgumentOutOfRangeException("positionMs");
            if (durationMs < 0) throw new ArgumentOutOfRangeException("durationMs");
            // A null nativeIndex passes, because a lifted comparison with null is false; only a
            // negative value throws.
            if (nativeIndex < 0) throw new ArgumentOutOfRangeException("nativeIndex");
            if (cueStartMs < 0) throw new ArgumentOutOfRangeException("cueStartMs");
            SessionId = sessionId;
            ItemId = itemId;
            PositionMs = positionMs;
            DurationMs = durationMs;
            NativeIndex = nativeIndex;
            CueStartMs = cueStartMs;
        }

        public static bool ValidSession(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length <= 128;
        }

        /// <summary>
        /// For example, with DurationMs 200000, PositionMs 50000, state "PLAYING", fresh data and
        /// 3.5 s elapsed, the result is 53500. With 10 minutes elapsed the result is capped at
        /// 200000.
        /// </summary>
        internal long EstimatePositionMs(string playerState, TimeSpan elapsed, bool fresh)
        {
            // A zero duration means the length is unknown, so the stored position is returned
            // without clamping or extrapolation.
            if (DurationMs == 0) return PositionMs;
            long baseline = Math.Min(PositionMs, DurationMs);
            // Extrapolation happens only for fresh data and the exact, case-sensitive state
            // "PLAYING". In any other case the stored position is returned, clamped to the
            // duration.
            if (!fresh || playerState != "PLAYING" || elapsed.Ticks <= 0) return baseline;
            return baseline + Math.Min(elapsed.Ticks / TimeSpan.TicksPerMillisecond, DurationMs - baseline);
        }
    }
}

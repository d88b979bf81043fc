/*
 * Wraps the process-wide descriptor published by CastNativeOutputBridge.Current, a string-keyed
 * dictionary of delegates and values, so MusicBee-side code can read Cast status and send commands
 * to ZalreRio. Each command first binds to a descriptor whose generation matches the caller's
 * expected generation (RequireDescriptor). It then calls a delegate looked up by key and confirms
 * with RequireCurrent that the same descriptor instance is still current before trusting the
 * reply. Replies are dictionaries that Parse, ReadPlayback and ReadPreferred check field by field
 * into a BridgeState: required fields throw FormatException, while optional extensions fall back
 * to "not capable". Read, ReadEffectiveLogLevel and the tracing helpers turn failures into null or
 * Unavailable results, whereas command methods throw, and Dispose only sets a flag that the entry
 * points check.
 */
using ZalreRio.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MBXCast
{
    /// <summary>Adapter to ZalreRio's native output bridge.</summary>
    public sealed class BridgeClient : IDisposable
    {
        /// <summary>
        /// Normalized once in the constructor; every TryValidate call checks the current descriptor
        /// against this path, so a descriptor published for another storage location is never used.
        /// </summary>
        private readonly string _storagePath;
        private readonly Action<string> _log;
        /// <summary>
        /// The last message written by TraceAttachment, kept so that identical consecutive
        /// messages, such as the same "attached generation=" on every Read poll, are logged only
        /// once.
        /// </summary>
        private string _lastAttachment;
        /// <summary>
        /// Volatile so that a Dispose on another thread is seen by calls already in flight, which
        /// check the flag again after their awaits through RequireCurrent.
        /// </summary>
        private volatile bool _disposed;

        /// <summary>
        /// Optional hook read only by PreferredAsync when the action is "configure" with enabled
        /// false; its result is sent as outputBeforeDisable, and it is null when the hook is unset.
        /// </summary>
        internal Func<string> ReadOutputForPreferredDisable { get; set; }

        public BridgeClient(string storagePath, Action<string> log = null)
        {
            _storagePath = CastNativeOutputBridge.NormalizeStoragePath(storagePath);
            _log = log;
        }

        /// <summary>
        /// Returns the string from the descriptor's optional "effectiveLogLevel" delegate. Returns
        /// null when the client is disposed, validation fails, the key is missing or is not a
        /// Func&lt;string&gt;, or the delegate throws.
        /// </summary>
        internal string ReadEffectiveLogLevel()
        {
            if (_disposed) return null;
            try
            {
                var descriptor = CastNativeOutputBridge.Current;
                object func;
                if (!CastNativeOutputBridge.TryValidate(descriptor, _storagePath, out _) ||
                    !descriptor.TryGetValue("effectiveLogLevel", out func) ||
                    !(func is Func<string> readLevel))
                    return null;
                string level = readLevel();
                // Checked again after the delegate runs, because another generation may replace
                // Current during the call; a level read from a replaced descriptor, or read after
                // Dispose, is dropped as null.
                return
                    !_disposed &&
                    ReferenceEquals(descriptor, CastNativeOutputBridge.Current)
                        ? level
                        : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends one message to two sinks: the local log with a "Trace: " prefix, and the
        /// descriptor's optional "trace" delegate. Each sink has its own try, so a throwing logger
        /// does not stop the bridge trace, and no exception leaves this method.
        /// </summary>
        public void TracePlayback(string message)
        {
            if (_disposed)
                return;
            // Both sinks get the text from DiagnosticText with a 32768 limit, not the raw message.
            var text = CastNativeOutputBridge.DiagnosticText(message, 32768);
            try { _log?.Invoke("Trace: " + text); }
            catch { }
            try
            {
                var descriptor = CastNativeOutputBridge.Current;
                object trace;
                if (CastNativeOutputBridge.TryValidate(descriptor, _storagePath, out _) &&
                    descriptor.TryGetValue("trace", out trace) &&
                    trace is Action<string> action)
                    action(text);
            }
            catch { }
        }

        /// <summary>
        /// Non-throwing status snapshot. A failed validation becomes an Unavailable state carrying
        /// the validator's reason. Any exception while reading or parsing becomes a generic
        /// Unavailable whose trace detail is only the exception's type name.
        /// </summary>
        public BridgeState Read()
        {
            if (_disposed) return BridgeState.Unavailable("MBXCast is closed.");
            var descriptor = CastNativeOutputBridge.Current;
            if (!CastNativeOutputBridge.TryValidate(descriptor, _storagePath, out var reason))
                return Unavailable(reason);
            try
            {
                var read = (Func<IReadOnlyDictionary<string, object>>)descriptor["read"];
                // Parse receives the descriptor's own generation, so a reply that reports any
                // other generation throws and ends up in the catch below.
                var state = Parse(read(), (string)descriptor["generation"], descriptor);
                // If Current was replaced while read() ran, this throws and the snapshot is turned
                // into an Unavailable state instead of being returned.
                RequireCurrent(descriptor);
                TraceAttachment("attached generation=" + state.Generation);
                return state;
            }
            catch (Exception ex)
            {
                return Unavailable("ZalreRio Cast status is unavailable or incompatible. Refresh after ZalreRio starts.", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Calls the descriptor's "open" delegate, which returns no state. It throws before the
        /// call if the generation no longer matches, and afterwards if the descriptor was replaced
        /// while open ran.
        /// </summary>
        public async Task OpenAsync(string expectedGeneration)
        {
            var descriptor = RequireDescriptor(expectedGeneration);
            var open = (Func<Task>)descriptor["open"];
            await open().ConfigureAwait(false);
            RequireCurrent(descriptor);
        }

        /// <summary>
        /// Sends mode and policy to the "change" delegate. RunAsync parses the reply, and Parse
        /// only accepts "shared" or "dedicated" for mode and "fifo", "lifo" or "always-tail" for
        /// policy.
        /// </summary>
        public Task<BridgeState> ChangeAsync(string expectedGeneration, string mode, string policy)
        {
            return RunAsync(expectedGeneration, descriptor =>
            {
                var operation = (Func<string, string, Task<IReadOnlyDictionary<string, object>>>)descriptor["change"];
                return operation(mode, policy);
            });
        }

        public Task<BridgeState> RefreshAsync(string expectedGeneration)
        {
            return RunAsync(expectedGeneration, descriptor =>
            {
                var operation = (Func<Task<IReadOnlyDictionary<string, object>>>)descriptor["refresh"];
                return operation();
            });
        }

        /// <summary>
        /// Forwards the action plus a JSON object of options to the optional "preferred" delegate.
        /// When that delegate is missing or has another signature, the lambda throws inside
        /// RunAsync, after the generation check but before any call.
        /// </summary>
        public Task<BridgeState> PreferredAsync(
            string generation,
            string action,
            bool enabled = false,
            string receiverId = "",
            string receiverName = "",
            string requestId = null,
            bool? wake = null,
            bool? keepAwake = null)
        {
            return RunAsync(generation, descriptor =>
            {
                object function;
                if (!descriptor.TryGetValue("preferred", out function) ||
                    !(function is Func<string, string, Task<IReadOnlyDictionary<string, object>>> operation))
                    throw new InvalidOperationException(
                        "Update ZalreRio and MBXCast together to use automatic connection.");
                // The previous output is read only when disabling through "configure"; every other
                // call sends null for outputBeforeDisable.
                string previousOutput = action == "configure" && !enabled
                    ? ReadOutputForPreferredDisable?.Invoke()
                    : null;
                var request = new Dictionary<string, object>
                {
                    ["enabled"] = enabled,
                    ["receiverId"] = receiverId,
                    ["receiverName"] = receiverName,
                    ["requestId"] = requestId,
                    ["outputBeforeDisable"] = previousOutput
                };
                // wake and keepAwake are added only when the caller sets them, so the JSON leaves
                // them out instead of sending null. The other five keys are always present, and
                // requestId and outputBeforeDisable may be null.
                if (wake.HasValue)
                    request["wake"] = wake.Value;
                if (keepAwake.HasValue)
                    request["keepAwake"] = keepAwake.Value;
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                string json = serializer.Serialize(request);
                return operation(action, json);
            });
        }

        /// <summary>
        /// Stop and release carry 0 as their value. ControlAsync checks release against the current
        /// DestinationId and the other session actions against SessionId.
        /// </summary>
        public Task<BridgeState> StopCastAsync(string expectedGeneration, string expectedSession) =>
            ControlAsync(expectedGeneration, expectedSession, "stop", 0);

        public Task<BridgeState> ReleaseDestinationAsync(string expectedGeneration, string expectedDestination) =>
            ControlAsync(expectedGeneration, expectedDestination, "release", 0);

        public Task<BridgeState> SetVolumeAsync(string expectedGeneration, string expectedSession, double level)
        {
            // The level must lie within 0 to 1 inclusive. NaN is tested on its own because both
            // comparisons with NaN are false, so it would otherwise pass.
            if (double.IsNaN(level) || level < 0 || level > 1)
                throw new ArgumentOutOfRangeException(nameof(level));
            return ControlAsync(expectedGeneration, expectedSession, "volume", level);
        }

        /// <summary>
        /// Mute reuses the shared double argument, with true as 1 and false as 0.
        /// </summary>
        public Task<BridgeState> SetMutedAsync(string expectedGeneration, string expectedSession, bool muted) =>
            ControlAsync(expectedGeneration, expectedSession, "mute", muted ? 1 : 0);

        /// <summary>
        /// "dedicated" is sent as 1 and "shared" as 0. No session id is passed, because
        /// ControlAsync skips the session check only for "arm".
        /// </summary>
        public Task<BridgeState> ArmStartAsync(string expectedGeneration, string mode)
        {
            if (mode != "shared" && mode != "dedicated") throw new ArgumentOutOfRangeException(nameof(mode));
            return ControlAsync(expectedGeneration, null, "arm", mode == "dedicated" ? 1 : 0);
        }

        /// <summary>
        /// Shared path for every "control" action. Except for "arm", it reads a new state from the
        /// same descriptor and requires an active, fresh session whose id matches the expected one
        /// by ordinal comparison before sending anything.
        /// </summary>
        private async Task<BridgeState> ControlAsync(
            string expectedGeneration,
            string expectedSession,
            string action,
            double value)
        {
            var state = await RunAsync(expectedGeneration, descriptor =>
            {
                object function;
                if (!descriptor.TryGetValue("control", out function) ||
                    !(function is Func<string, string, double, Task<IReadOnlyDictionary<string, object>>> control))
                    throw new InvalidOperationException(
                        "This ZalreRio does not support Cast control from MusicBee. Update ZalreRio and MBXCast together.");
                if (action != "arm")
                {
                    var current = ReadDescriptor(descriptor);
                    // For example, releasing destination X is admitted only if
                    // current.DestinationId is X, even when a session is active; stop, volume and
                    // mute compare against current.SessionId instead.
                    var expected = action == "release" ? current.DestinationId : current.SessionId;
                    if (!current.Active || !current.Fresh ||
                        string.IsNullOrWhiteSpace(expectedSession) ||
                        !string.Equals(expected, expectedSession, StringComparison.Ordinal))
                        throw new InvalidOperationException("The Cast session changed. Refresh its status before trying again.");
                }
                return control(action, expectedSession, value);
            }).ConfigureAwait(false);
            // Volume and mute also check the reply: it must still show an active, fresh session
            // with the same id. Otherwise the change may have reached a different session, and the
            // caller gets an error instead of the state.
            if ((action == "volume" || action == "mute") &&
                (!state.Active || !state.Fresh || state.SessionId != expectedSession))
                throw new InvalidOperationException("The Cast session changed while its volume control was running.");
            return state;
        }

        public async Task StartFromMusicBeeAsync(string expectedGeneration, bool othersMayAddTracks)
        {
            // The durable marker is the crash-safety boundary. Open only asks
            // an already-attached generation to consume it, so a normal web
            // launch can never steal a marker that appears during admission.
            await ArmStartAsync(expectedGeneration, othersMayAddTracks ? "shared" : "dedicated").ConfigureAwait(false);
            // Open runs only after arming has finished; if arming throws, open is never called.
            // For example, othersMayAddTracks true arms "shared" with value 0 before opening.
            await OpenAsync(expectedGeneration).ConfigureAwait(false);
        }

        /// <summary>
        /// Common command shape: bind to the expected generation, run the delegate, confirm the
        /// descriptor is still current, then parse. Parse is given the caller's generation, which
        /// RequireDescriptor has already matched against the descriptor.
        /// </summary>
        private async Task<BridgeState> RunAsync(
            string generation,
            Func<IReadOnlyDictionary<string, object>, Task<IReadOnlyDictionary<string, object>>> action)
        {
            var descriptor = RequireDescriptor(generation);
            var values = await action(descriptor).ConfigureAwait(false);
            RequireCurrent(descriptor);
            return Parse(values, generation, descriptor);
        }

        /// <summary>Requests native playback or the out-of-band attachment
        /// for the current CastTrack item.</summary>
        public Task<NativePlaybackReceipt> PlaybackAsync(
            string expectedGeneration, string expectedSessionId,
            string requestId, string action, string sourceFileUrl,
            long positionMs)
        {
            // Passes 0 as the expected item, meaning no item binding. A "seek" sent this way fails
            // in PlaybackCoreAsync, because seeking needs a positive item id.
            return PlaybackCoreAsync(expectedGeneration, expectedSessionId, requestId,
                action, sourceFileUrl, positionMs, 0);
        }

        /// <summary>
        /// The item-bound entry point accepts only "seek" with a positive receiver item id; every
        /// other action must use PlaybackAsync.
        /// </summary>
        public Task<NativePlaybackReceipt> PlaybackForItemAsync(
            string expectedGeneration, string expectedSessionId,
            string requestId, string action, string sourceFileUrl,
            long positionMs, int expectedItemId)
        {
            if (action != "seek" || expectedItemId <= 0)
                throw new ArgumentException("Seek requires its original receiver item.");
            return PlaybackCoreAsync(expectedGeneration, expectedSessionId, requestId,
                action, sourceFileUrl, positionMs, expectedItemId);
        }

        /// <summary>
        /// Checks the arguments, then admits the request against a state snapshot from the bound
        /// descriptor and calls the matching delegate. After the call it checks again that the
        /// session is unchanged and that the acknowledgement echoes this request, and returns a
        /// receipt.
        /// </summary>
        private async Task<NativePlaybackReceipt> PlaybackCoreAsync(
            string expectedGeneration, string expectedSessionId,
            string requestId, string action, string sourceFileUrl,
            long positionMs, int expectedItemId)
        {
            if (action != "play" && action != "pause" && action != "seek" &&
                action != "stop" && action != "attach")
                throw new ArgumentException("Unsupported native playback action.", nameof(action));
            // The request id must be 1 to 128 characters and not only whitespace; it is echoed
            // back and compared after the call.
            if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
                throw new ArgumentException("A native playback request identity is required.", nameof(requestId));
            if (positionMs < 0)
                throw new ArgumentOutOfRangeException(nameof(positionMs));
            if (action == "play" && string.IsNullOrWhiteSpace(sourceFileUrl))
                throw new ArgumentException("A native source is required for playback.", nameof(sourceFileUrl));

            var descriptor = RequireDescriptor(expectedGeneration);
            var before = ReadDescriptor(descriptor);
            // Admission: playback must be capable, enabled, active, fresh, not pending, owned by
            // MusicBee, and for the expected session. "play" is also admitted when
            // PlaybackAvailable is false but IdlePlaybackAvailable is true, which Parse sets for a
            // connected idle destination.
            if (!before.PlaybackCapable ||
                (!before.PlaybackAvailable &&
                 !(action == "play" && before.IdlePlaybackAvailable)) ||
                !before.Enabled || !before.Active || !before.Fresh || before.Pending ||
                !before.MusicBeeOwned ||
                string.IsNullOrWhiteSpace(expectedSessionId) ||
                !string.Equals(before.SessionId, expectedSessionId, StringComparison.Ordinal))
                throw new InvalidOperationException("The selected MusicBee Cast session is no longer available.");
            // Attach is passive: it needs AttachmentCapable, a null source and a zero position.
            if (action == "attach" &&
                (!before.AttachmentCapable || sourceFileUrl != null || positionMs != 0))
                throw new InvalidOperationException("This hub does not support passive native attachment.");

            IReadOnlyDictionary<string, object> values;
            if (action == "seek")
            {
                TracePlayback("native seek bridge; session=" + expectedSessionId +
                    "; request=" + requestId + "; expectedItem=" + expectedItemId +
                    "; observedItem=" + before.ItemId);
                object operationValue;
                // Seek needs the six-argument "playbackForItem" delegate. The item observed before
                // the call must equal the expected item; for example, expecting item 5 while the
                // receiver reports 6 throws CAST_ITEM_CHANGED instead of seeking in the wrong
                // track.
                if (expectedItemId <= 0 ||
                    !descriptor.TryGetValue("playbackForItem", out operationValue) ||
                    !(operationValue is Func<string, string, string, string, long, int, Task<IReadOnlyDictionary<string, object>>> operation))
                    throw new InvalidOperationException("Safe seeking requires matching MBXCast and ZalreRio versions. Update both components.");
                if (before.ItemId != expectedItemId)
                    throw new InvalidOperationException("The speaker advanced before seeking (CAST_ITEM_CHANGED).");
                values = await operation(action, expectedSessionId, requestId,
                    sourceFileUrl, positionMs, expectedItemId).ConfigureAwait(false);
            }
            else
            {
                // Other actions use the five-argument "playback" delegate through a direct cast,
                // so a missing key or another delegate type throws instead of being skipped.
                var operation = (Func<string, string, string, string, long, Task<IReadOnlyDictionary<string, object>>>)descriptor["playback"];
                values = await operation(action, expectedSessionId, requestId,
                    sourceFileUrl, positionMs).ConfigureAwait(false);
            }
            RequireCurrent(descriptor);
            var afterState = ReadDescriptor(descriptor);
            // After "stop" the session may legitimately end, so only the other actions require the
            // same active session once the call returns.
            if (action != "stop" &&
                (!afterState.Active || afterState.SessionId != expectedSessionId))
                throw new InvalidOperationException("The Cast session changed while playback was running.");

            // The reply must be present, available, and echo this generation, session and request
            // id; a reply meant for another request is rejected.
            if (values == null ||
                Get<string>(values, "generation") != expectedGeneration ||
                !Get<bool>(values, "available") ||
                Get<string>(values, "sessionId") != expectedSessionId ||
                Get<string>(values, "requestId") != requestId)
                throw new InvalidOperationException("Native playback acknowledgement does not match its request.");

            // itemId is optional, but when present it must be positive. For a seek it must also
            // equal the expected item, so a missing id fails there too.
            var itemId = Optional<int>(values, "itemId");
            if (itemId <= 0) throw new FormatException("Invalid native playback item.");
            if (action == "seek")
            {
                TracePlayback("native seek receipt; session=" + expectedSessionId +
                    "; request=" + requestId + "; expectedItem=" + expectedItemId +
                    "; acknowledgedItem=" + itemId);
                if (itemId != expectedItemId)
                    throw new InvalidOperationException("Native seek acknowledgement names a different receiver item.");
            }
            bool acknowledged = Get<bool>(values, "acknowledged");
            // refusalCode is null when the key is missing; when present it must be a string or
            // null, otherwise Text throws.
            string refusalCode = values.ContainsKey("refusalCode") ? Text(values, "refusalCode") : null;

            // A current-item refusal is an ordinary receiver gate, not a
            // session failure. Every other requested failure remains an error
            // so genuinely stale or incompatible sessions are surfaced.
            if (refusalCode != null &&
                (action != "play" || acknowledged || itemId != null ||
                 refusalCode != "CAST_NATIVE_QUEUE_CHANGED"))
                throw new FormatException("Invalid native playback refusal.");
            // The receipt carries the acknowledged flag, the echoed identities, the item id (null
            // for the single accepted refusal) and the refusal code for the caller to act on.
            return new NativePlaybackReceipt(acknowledged, expectedGeneration,
                expectedSessionId, requestId, itemId, refusalCode);
        }

        /// <summary>
        /// Runs the "prepare" phase of a follow for one receiver item and turns the reply into a
        /// FollowTarget. The reply must echo the same item id; for example, a request for item 7
        /// answered with itemId 8 throws.
        /// </summary>
        public async Task<FollowTarget> FollowPrepareAsync(
            string expectedGeneration, string expectedSessionId,
            string requestId, int itemId)
        {
            RequireFollowRequest(requestId);
            if (itemId <= 0) throw new ArgumentOutOfRangeException(nameof(itemId));
            var values = await FollowAsync(expectedGeneration, expectedSessionId,
                requestId, "prepare", itemId).ConfigureAwait(false);
            if (Get<int>(values, "itemId") != itemId)
                throw new InvalidOperationException("Native follow target does not match its request.");
            int index = Get<int>(values, "physicalIndex");
            string rawSourceUrl = Get<string>(values, "rawSourceUrl");
            string modifiedSourceUrl = Get<string>(values, "sourceUrl");
            int cueTrack = Get<int>(values, "cueTrack");
            long startMs = Get<long>(values, "cueStartMs");
            long durationMs = Get<long>(values, "durationMs");
            // Get<string> rejects null, so both URLs are non-null here and only empty strings need
            // rejecting. The index, cue track, start and duration must all be zero or more.
            if (index < 0 || rawSourceUrl.Length == 0 || modifiedSourceUrl.Length == 0 || cueTrack < 0 ||
                startMs < 0 || durationMs < 0)
                throw new FormatException("Invalid native follow target.");
            return new FollowTarget(itemId, index, rawSourceUrl, modifiedSourceUrl, cueTrack,
                startMs, durationMs);
        }

        /// <summary>
        /// Runs the "apply" phase with item 0. The outcome must be a non-empty string, any index
        /// must be zero or more, and an acknowledged outcome must carry an index.
        /// </summary>
        public async Task<FollowOutcome> FollowApplyAsync(
            string expectedGeneration, string expectedSessionId, string requestId)
        {
            RequireFollowRequest(requestId);
            var values = await FollowAsync(expectedGeneration, expectedSessionId,
                requestId, "apply", 0).ConfigureAwait(false);
            bool acknowledged = Get<bool>(values, "acknowledged");
            string outcome = Get<string>(values, "outcome");
            int? index = Optional<int>(values, "physicalIndex");
            if (outcome.Length == 0 || (index.HasValue && index < 0) || (acknowledged && !index.HasValue))
                throw new FormatException("Invalid native follow outcome.");
            return new FollowOutcome(acknowledged, outcome, index);
        }

        /// <summary>
        /// Uses the same 1 to 128 character rule as playback request ids.
        /// </summary>
        private static void RequireFollowRequest(string requestId)
        {
            if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
                throw new ArgumentException("A native follow request identity is required.", nameof(requestId));
        }

        /// <summary>
        /// Shared follow path. Admission needs FollowCapable plus the same enabled, active, fresh,
        /// not-pending, MusicBee-owned and session-match conditions as playback; the refusal
        /// message lists every flag so a rejected follow can be diagnosed from the log.
        /// </summary>
        private async Task<IReadOnlyDictionary<string, object>> FollowAsync(
            string expectedGeneration, string expectedSessionId,
            string requestId, string phase, long itemId)
        {
            var descriptor = RequireDescriptor(expectedGeneration);
            var before = ReadDescriptor(descriptor);
            if (!before.FollowCapable || !before.Enabled || !before.Active || !before.Fresh ||
                before.Pending || !before.MusicBeeOwned ||
                string.IsNullOrWhiteSpace(expectedSessionId) ||
                !string.Equals(before.SessionId, expectedSessionId, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Native follow admission refused; session=" + expectedSessionId +
                    "; actualSession=" + before.SessionId +
                    "; request=" + requestId + "; phase=" + phase + "; item=" + itemId +
                    "; followCapable=" + before.FollowCapable +
                    "; enabled=" + before.Enabled + "; active=" + before.Active +
                    "; fresh=" + before.Fresh + "; pending=" + before.Pending +
                    "; musicBeeOwned=" + before.MusicBeeOwned);
            TracePlayback("follow gate; phase=" + phase + "; request=" + requestId +
                "; item=" + itemId + "; expectedSession=" + expectedSessionId +
                "; actualSession=" + before.SessionId +
                "; generation=" + before.Generation +
                "; fresh=" + before.Fresh + "; owned=" + before.MusicBeeOwned);
            // A direct cast, so a missing "follow" key or another signature throws. FollowCapable,
            // checked above, is true only when this exact delegate type is present.
            var operation = (Func<string, string, string, long,
                Task<IReadOnlyDictionary<string, object>>>)descriptor["follow"];
            var values = await operation(phase, expectedSessionId, requestId, itemId).ConfigureAwait(false);
            RequireCurrent(descriptor);
            var after = ReadDescriptor(descriptor);
            // Unlike playback "stop", both follow phases require the same session to still be
            // active after the call.
            if (!after.Active || !string.Equals(after.SessionId, expectedSessionId, StringComparison.Ordinal))
                throw new InvalidOperationException("The Cast session changed while following was running.");
            if (values == null ||
                Get<string>(values, "generation") != expectedGeneration ||
                !Get<bool>(values, "available") ||
                Get<string>(values, "sessionId") != expectedSessionId ||
                Get<string>(values, "requestId") != requestId)
                throw new InvalidOperationException("Native follow answer does not match its request.");
            return values;
        }

        /// <summary>
        /// Reads state from the given descriptor instead of Current, so every before/after check in
        /// a command looks at the descriptor that command is bound to; it throws if that descriptor
        /// is no longer current.
        /// </summary>
        private BridgeState ReadDescriptor(
            IReadOnlyDictionary<string, object> descriptor)
        {
            var read = (Func<IReadOnlyDictionary<string, object>>)descriptor["read"];
            var state = Parse(read(), (string)descriptor["generation"], descriptor);
            RequireCurrent(descriptor);
            return state;
        }

        /// <summary>
        /// Fills the native playback fields when the descriptor offers the five-argument "playback"
        /// delegate and the reply sets playbackCapable to true.
        /// </summary>
        private static void ReadPlayback(
            BridgeState state,
            IReadOnlyDictionary<string, object> values,
            IReadOnlyDictionary<string, object> descriptor)
        {
            if (!descriptor.TryGetValue("playback", out object operation) ||
                !(operation is Func<string, string, string, string, long,
                    Task<IReadOnlyDictionary<string, object>>>))
                return; // No requested operation is available; keep warning-only UX.

            // Native playback is an optional additive extension. Any malformed
            // part of that extension degrades the render path but must not make
            // an otherwise-valid session refuse UPnP control or warning-only UX.
            try
            {
                // Only an explicit true counts; a missing, null or false flag returns and leaves
                // the playback fields untouched.
                if (Optional<bool>(values, "playbackCapable") != true)
                    return;
                bool available = Optional<bool>(values, "playbackAvailable") == true;

                // sessionId may be missing or null, but when present it must be a non-blank string
                // of at most 128 characters.
                object sessionId = values.TryGetValue("sessionId", out object value) ? value : null;
                if (sessionId != null &&
                    (!(sessionId is string text) || string.IsNullOrWhiteSpace(text) || text.Length > 128))
                    throw new FormatException("Invalid native playback session.");
                var itemId = Optional<int>(values, "itemId");
                var nativeIndex = Optional<int>(values, "nativeIndex");
                var positionMs = Optional<long>(values, "positionMs");
                var estimatedPositionMs = Optional<long>(values, "estimatedPositionMs");
                var durationMs = Optional<long>(values, "durationMs");
                var cueStartMs = Optional<long>(values, "cueStartMs");
                // Comparisons on a null nullable are false, so missing fields pass the range
                // tests. When playback is available, the session, item, position, estimated
                // position, duration and cue start are all required; for example, available with
                // no durationMs throws, and playback is marked not capable.
                if (itemId <= 0 || nativeIndex < 0 || positionMs < 0 ||
                    estimatedPositionMs < 0 || durationMs < 0 || cueStartMs < 0 ||
                    (available && (sessionId == null || !itemId.HasValue ||
                     !positionMs.HasValue || !estimatedPositionMs.HasValue || !durationMs.HasValue || !cueStartMs.HasValue)))
                    throw new FormatException("Invalid native playback observation.");

                // Fields are assigned only after every check has passed, so a rejected observation
                // leaves no partial playback values.
                state.AttachmentCapable = Optional<bool>(values, "attachmentCapable") == true;
                state.PlaybackCapable = true;
                state.PlaybackAvailable = available;
                state.ItemId = itemId;
                state.NativeIndex = nativeIndex;
                state.PositionMs = positionMs;
                state.EstimatedPositionMs = estimatedPositionMs;
                state.DurationMs = durationMs;
                state.CueStartMs = cueStartMs;
            }
            catch (FormatException)
            {
                // Only FormatException is caught, which is what Optional and the checks above
                // throw; other exceptions still reach Parse's caller.
                state.PlaybackCapable = false;
                state.PlaybackAvailable = false;
            }
        }

        /// <summary>
        /// Returns null for a missing or null value and the value for an exact type match. Unboxing
        /// needs the exact type, so a positionMs stored as a boxed int is rejected by
        /// Optional&lt;long&gt; and throws.
        /// </summary>
        private static T? Optional<T>(IReadOnlyDictionary<string, object> values, string key) where T : struct
        {
            if (!values.TryGetValue(key, out object value) || value == null) return null;
            if (value is T typed) return typed;
            throw new FormatException("Invalid Cast field: " + key);
        }

        /// <summary>
        /// Opens ZalreRio's engine connection settings through the optional "configureConnection"
        /// delegate, with the same generation binding and currency check as other commands.
        /// </summary>
        public async Task OpenConnectionSettingsAsync(string generation)
        {
            var descriptor = RequireDescriptor(generation);
            object value;
            if (!descriptor.TryGetValue("configureConnection", out value) ||
                !(value is Func<Task> configure))
                throw new InvalidOperationException("Open ZalreRio settings in MusicBee to configure the engine connection.");
            await configure().ConfigureAwait(false);
            RequireCurrent(descriptor);
        }

        /// <summary>
        /// Checks run in order: disposed, then descriptor validation against the storage path, then
        /// generation. A null or empty expected generation is always rejected, and matching is
        /// ordinal.
        /// </summary>
        private IReadOnlyDictionary<string, object> RequireDescriptor(string generation)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(BridgeClient));
            var descriptor = CastNativeOutputBridge.Current;
            if (!CastNativeOutputBridge.TryValidate(descriptor, _storagePath, out var reason))
                throw new InvalidOperationException(reason);
            if (string.IsNullOrEmpty(generation) ||
                !string.Equals(generation, descriptor["generation"] as string, StringComparison.Ordinal))
                throw new InvalidOperationException("ZalreRio changed. Refresh Cast status before trying again.");
            return descriptor;
        }

        /// <summary>
        /// Compares the descriptor by reference, not by generation text, so a republished
        /// descriptor is treated as a change even if it carries the same generation string.
        /// </summary>
        private void RequireCurrent(IReadOnlyDictionary<string, object> descriptor)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(BridgeClient));
            if (!ReferenceEquals(descriptor, CastNativeOutputBridge.Current))
                throw new InvalidOperationException("ZalreRio changed while the command was running. Check its current status.");
        }

        /// <summary>
        /// Turns one reply into a BridgeState. The generation, availability, mode, policy,
        /// timestamp, flags and text fields are required and throw FormatException when missing or
        /// wrongly typed, while extension fields fall back to null, false or "unknown".
        /// </summary>
        private static BridgeState Parse(
            IReadOnlyDictionary<string, object> values,
            string generation,
            IReadOnlyDictionary<string, object> descriptor)
        {
            if (values == null || Get<string>(values, "generation") != generation || !Get<bool>(values, "available"))
                throw new FormatException("Invalid native Cast generation.");
            string mode = Get<string>(values, "mode");
            string policy = Get<string>(values, "policy");
            if ((mode != "shared" && mode != "dedicated") || (policy != "fifo" && policy != "lifo" && policy != "always-tail"))
                throw new FormatException("Invalid native Cast configuration.");
            long receivedUtcTicks = Get<long>(values, "receivedUtcTicks");
            // The ticks must fit the DateTime range, so that a DateTime can be built from
            // ReceivedUtcTicks.
            if (receivedUtcTicks < 0 || receivedUtcTicks > DateTime.MaxValue.Ticks)
                throw new FormatException("Invalid native Cast observation.");
            var state = new BridgeState
            {
                Available = true,
                Enabled = Get<bool>(values, "enabled"),
                Active = Get<bool>(values, "active"),
                Fresh = Get<bool>(values, "fresh"),
                Pending = Get<bool>(values, "pending"),
                Generation = generation,
                ReceiverName = Text(values, "receiverName"),
                ReceiverAddress = Text(values, "receiverAddress"),
                PlayerState = Text(values, "playerState"),
                Mode = mode, Policy = policy,
                Message = Text(values, "message"),
                ReceivedUtcTicks = receivedUtcTicks
            };
            // castMode is optional and null is allowed, but any other value must be one of the two
            // modes.
            string castMode = values.ContainsKey("castMode") ? Text(values, "castMode") : null;
            if (castMode != null && castMode != "shared" && castMode != "dedicated")
                throw new FormatException("Invalid native Cast configuration.");
            state.CastMode = castMode;
            // These two flags are set only when the key is present; otherwise they keep whatever
            // value a new BridgeState has.
            if (values.ContainsKey("messageError")) state.MessageIsError = Get<bool>(values, "messageError");
            if (values.ContainsKey("musicBeeOwned")) state.MusicBeeOwned = Get<bool>(values, "musicBeeOwned");
            // Three-state: null when the key is missing or not a bool, so "not reported" stays
            // distinct from false.
            state.ReportedMusicBeeOwnership = values.TryGetValue("reportedMusicBeeOwned", out object reportedOwnership) && reportedOwnership is bool ? (bool)reportedOwnership : (bool?)null;
            state.QueueDriver = values.ContainsKey("queueDriver") ? Text(values, "queueDriver") : null;
            state.ControllerMachine = values.TryGetValue("controllerMachine", out object controllerMachine)
                ? controllerMachine as string : null;
            state.ControllerAddress = values.TryGetValue("controllerAddress", out object controllerAddress)
                ? controllerAddress as string : null;
            // Kept only for a boxed int from 1 to 65535; for example, 0 or 70000 becomes null.
            state.ControllerPort = values.TryGetValue("controllerPort", out object controllerPort) &&
                controllerPort is int port && port > 0 && port <= 65535
                    ? port : (int?)null;
            // Any value outside the three known sources, including a missing key, becomes
            // "unknown".
            state.StartSource = values.TryGetValue("startSource", out object startSource) &&
                (startSource as string == "musicbee" || startSource as string == "web" ||
                 startSource as string == "preferred")
                    ? (string)startSource : "unknown";
            // The instance path comes from the descriptor, not from the reply.
            state.InstancePath = descriptor["storagePath"] as string;
            state.BridgeMachine = values.TryGetValue("bridgeMachine", out object bridgeMachine)
                ? bridgeMachine as string : null;
            state.EngineAddress = values.TryGetValue("engineAddress", out object engine)
                ? engine as string : null;
            state.EngineLocation = values.TryGetValue("engineLocation", out object engineLocation) &&
                (engineLocation as string == "local" || engineLocation as string == "remote")
                    ? (string)engineLocation : null;
            state.EngineAddressFallback = values.TryGetValue("engineAddressFallback", out object fallback) &&
                fallback is bool fallbackReachable && fallbackReachable;
            // Mirrors the check in OpenConnectionSettingsAsync, so the flag is true exactly when
            // that method would find its delegate.
            state.ConnectionSettingsAvailable = descriptor.TryGetValue("configureConnection", out object configure) &&
                configure is Func<Task>;
            // Same session rule as ReadPlayback, but here a bad session id fails the whole parse
            // instead of only the playback extension.
            object sessionValue = values.TryGetValue("sessionId", out object session) ? session : null;
            if (sessionValue != null &&
                (!(sessionValue is string sessionText) ||
                 string.IsNullOrWhiteSpace(sessionText) || sessionText.Length > 128))
                throw new FormatException("Invalid Cast session.");
            state.SessionId = sessionValue as string;
            var admissionSequence = Optional<long>(values, "admissionSequence");
            // A negative sequence becomes null instead of an error; a value that is not a long
            // still throws.
            state.AdmissionSequence = admissionSequence >= 0 ? admissionSequence : null;
            // Must run before IdlePlaybackAvailable is computed, because that flag reads
            // PlaybackCapable.
            ReadPlayback(state, values, descriptor);
            // A destination id is kept only with connectedIdleVersion 1 and text in Guid "N"
            // format, meaning 32 hex digits with no hyphens; a hyphenated Guid becomes null.
            state.DestinationId =
                values.TryGetValue("connectedIdleVersion", out object idleVersion) &&
                idleVersion is int idleVersionValue && idleVersionValue == 1 &&
                values.TryGetValue("destinationId", out object destinationValue) &&
                destinationValue is string destinationText &&
                Guid.TryParseExact(destinationText, "N", out _)
                    ? destinationText : null;
            // Idle playback needs the same version marker, the flag, a parsed destination,
            // playback capability, and an active, fresh, MusicBee-owned session.
            state.IdlePlaybackAvailable =
                values.TryGetValue("connectedIdleVersion", out object idleCapabilityVersion) &&
                idleCapabilityVersion is int idleCapability && idleCapability == 1 &&
                values.TryGetValue("idlePlaybackAvailable", out object idlePlayback) &&
                idlePlayback is bool idlePlaybackValue && idlePlaybackValue &&
                state.DestinationId != null && state.PlaybackCapable && state.Active && state.Fresh &&
                state.MusicBeeOwned;
            // Needs both the "follow" delegate with the exact signature and a true followCapable
            // in the reply.
            state.FollowCapable =
                descriptor.TryGetValue("follow", out object followHandler) &&
                followHandler is Func<string, string, string, long,
                    Task<IReadOnlyDictionary<string, object>>> &&
                values.TryGetValue("followCapable", out object followValue) &&
                followValue is bool followCapable && followCapable;
            state.AutoHandoff =
                values.TryGetValue("autoHandoff", out object autoHandoff) &&
                autoHandoff is bool autoHandoffValue && autoHandoffValue;
            state.ControlConfirmed =
                values.TryGetValue("controlConfirmed", out object controlConfirmed) &&
                controlConfirmed is bool controlConfirmedValue && controlConfirmedValue;
            ReadPreferred(state, values, descriptor);
            try
            {
                // An out-of-range volume such as 1.5 becomes null with no error; a wrongly typed
                // volume or muted value clears both fields.
                double? volume = Optional<double>(values, "volume");
                state.Volume = volume >= 0 && volume <= 1 ? volume : null;
                state.Muted = Optional<bool>(values, "muted");
            }
            catch (FormatException)
            {
                state.Volume = null;
                state.Muted = null;
            }
            return state;
        }

        /// <summary>
        /// Reads the ppsVersion 1 fields only when the descriptor offers the "preferred" delegate.
        /// A bad lifetime or revision returns early, and other failures mark the extension not
        /// capable.
        /// </summary>
        private static void ReadPreferred(
            BridgeState state, IReadOnlyDictionary<string, object> values,
            IReadOnlyDictionary<string, object> descriptor)
        {
            if (!values.TryGetValue("ppsVersion", out object version) || !(version is int ppsVersion) || ppsVersion != 1 ||
                !descriptor.TryGetValue("preferred", out object handler) ||
                !(handler is Func<string, string, Task<IReadOnlyDictionary<string, object>>>))
                return;
            try
            {
                string lifetime = Get<string>(values, "ppsLifetime");
                long revision = Get<long>(values, "ppsRevision");
                // The lifetime must be a Guid in "N" format and the revision zero or more;
                // otherwise it returns before any preferred field is set.
                if (!Guid.TryParseExact(lifetime, "N", out _) || revision < 0)
                    return;
                state.PreferredAvailable = Get<bool>(values, "ppsAvailable");
                state.PreferredEnabled = Get<bool>(values, "ppsEnabled");
                state.PreferredSuppressed = Get<bool>(values, "ppsSuppressed");
                // The engine applies keep-output only while Preferred is on;
                // continue to the shared release predicate if a stale snapshot
                // unexpectedly combines the two flags before its next revision.
                state.PreferredKeepOutput =
                    Get<bool>(values, "ppsKeepOutput") && state.PreferredEnabled;
                state.PreferredReceiverId = Text(values, "ppsReceiverId");
                state.PreferredReceiverName = Text(values, "ppsReceiverName");
                state.PreferredDefaultRequest = Text(values, "ppsDefaultOutputRequest");
                state.PreferredDefaultPrevious =
                    values.TryGetValue("ppsDefaultOutputPrevious", out object previous)
                    ? previous as string : null;
                state.PreferredReleasePending = values.TryGetValue("ppsReleasePending", out object releasePendingValue) &&
                    releasePendingValue is bool releasePending && releasePending;
                state.PreferredConnectRequested = values.TryGetValue("ppsConnectRequested", out object connectValue) &&
                    connectValue is bool connectRequested ? connectRequested : (bool?)null;
                state.PreferredFailure = values.TryGetValue("ppsFailure", out object failure) && failure is string failureText &&
                    failureText.Length <= 512 ? failureText : null;
                state.PreferredFailureAffectsConnection = values.TryGetValue("ppsFailureAffectsConnection", out object connectionFailure) &&
                    connectionFailure is bool failureOwnsConnection && failureOwnsConnection;
                state.PreferredWakeCapable = values.TryGetValue("ppsWake", out object wake) && wake is bool;
                // wake is null when the key is missing, so this is false without a separate
                // presence check.
                state.PreferredWake = wake is bool wakeValue && wakeValue;
                state.PreferredKeepAwake = values.TryGetValue("ppsKeepAwake", out object keepAwake) &&
                    keepAwake is bool keepAwakeValue && keepAwakeValue;
                state.PreferredWakeBlocked = values.TryGetValue("ppsWakeBlocked", out object wakeBlocked) &&
                    wakeBlocked is bool wakeBlockedValue && wakeBlockedValue;
                state.PreferredState = Text(values, "ppsState");
                state.PreferredMessage = Text(values, "ppsMessage");
                state.PreferredLifetime = lifetime;
                state.PreferredRevision = revision;
                // Allows up to 256 * 1024 characters of receiver JSON. A missing or null string is
                // read as "[]", and a null result becomes an empty array.
                state.PreferredReceivers = new System.Web.Script.Serialization.JavaScriptSerializer {
                    MaxJsonLength = 256 * 1024
                }.Deserialize<PreferredReceiver[]>(
                    Text(values, "ppsReceiversJson") ?? "[]") ?? Array.Empty<PreferredReceiver>();
                state.PreferredCapable = true;
            }
            catch (Exception)
            {
                // Any exception disables the extension. Only these fields are reset; preferred
                // fields assigned before the failing step keep their values.
                state.PreferredCapable = false;
                state.PreferredAvailable = state.PreferredEnabled = state.PreferredKeepOutput = false;
                state.PreferredDefaultRequest = null;
            }
        }

        /// <summary>
        /// The key must be present and the value must be exactly T. Null never matches, so a null
        /// string fails, and a boxed int fails for long.
        /// </summary>
        private static T Get<T>(IReadOnlyDictionary<string, object> values, string key)
        {
            if (values.TryGetValue(key, out object value) && value is T typed) return typed;
            throw new FormatException("Invalid Cast field: " + key);
        }

        /// <summary>
        /// The key must be present; null is accepted and returned, while any non-string value
        /// throws.
        /// </summary>
        private static string Text(IReadOnlyDictionary<string, object> values, string key)
        {
            if (!values.TryGetValue(key, out object value) || (value != null && !(value is string)))
                throw new FormatException("Invalid Cast field: " + key);
            return value as string;
        }

        /// <summary>
        /// Traces the detail, when given, instead of the reason, while the returned state always
        /// carries the reason.
        /// </summary>
        private BridgeState Unavailable(string reason, string detail = null)
        {
            TraceAttachment("unavailable: " + (detail ?? reason));
            return BridgeState.Unavailable(reason);
        }

        /// <summary>
        /// Skips a message equal to the last one logged, and swallows logger exceptions.
        /// </summary>
        private void TraceAttachment(string message)
        {
            if (_lastAttachment == message)
                return;
            _lastAttachment = message;
            try { _log?.Invoke("MBXCast " + message); }
            catch { }
        }

        /// <summary>
        /// Only sets the flag. Later calls return null or Unavailable or throw
        /// ObjectDisposedException, and commands already running fail at their next RequireCurrent.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }
}

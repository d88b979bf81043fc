/*
 * Lets a cast bridge outside this plugin read cast state and send commands, and runs UI work on
 * the host's main window. MusicBeeWindowContext is a SynchronizationContext that looks up the host
 * window handle when needed, caches the resulting Control, and hands work to an optional fallback
 * context while no usable window exists. NativeCastOutputProvider publishes a set of callbacks
 * through CastNativeOutputBridge.Publish. Its Read callback flattens the client registry, the
 * queue configuration, the settings and the preferred speaker into one dictionary. Its command
 * callbacks route to playback, the queue configuration, the preferred speaker, or the shell
 * request delegate, and most of them first check that casting is enabled and that the publication
 * is still current. Dispose revokes the publication before it disposes the preferred speaker.
 */
#pragma warning disable SA1402 // One plugin owner coordinates the whole MusicBee file
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PRIVIVIK.Cast;
using ZalreRio.Core;
using ZalreRio.Core.Wake;

namespace MusicBeePlugin
{
    /// <summary>
    /// Runs UI work on the host window's thread when the window can be resolved, and otherwise on
    /// the fallback context. If neither is available, Post and Send throw instead of dropping the
    /// work.
    /// </summary>
    internal sealed class MusicBeeWindowContext : SynchronizationContext, IUiThreadContext
    {
        private readonly Func<IntPtr> _windowHandle;
        /// <summary>
        /// Turns a window handle into a Control. It defaults to Control.FromHandle, and tests or
        /// callers can supply their own lookup.
        /// </summary>
        private readonly Func<IntPtr, Control> _controlFromHandle;
        /// <summary>
        /// Used only while no usable window exists; when it is null, Post and Send throw in that
        /// state.
        /// </summary>
        private readonly SynchronizationContext? _fallback;
        private readonly Action<string>? _log;
        /// <summary>
        /// Holds the cached window. It is read and written through Volatile because Post and Send
        /// can run on any thread, and it is cleared when BeginInvoke reports the window is gone.
        /// </summary>
        private Control? _window;
        /// <summary>
        /// Holds the last message code Say logged. A message is written only when the dispatch path
        /// changes, not on every post.
        /// </summary>
        private int _said;

        internal MusicBeeWindowContext(
            Func<IntPtr> windowHandle,
            SynchronizationContext? fallback,
            Action<string>? log,
            Func<IntPtr, Control?>? controlFromHandle = null)
        {
            _windowHandle = windowHandle
                ?? throw new ArgumentNullException(nameof(windowHandle));
            _fallback = fallback;
            _log = log;
            _controlFromHandle = controlFromHandle ?? Control.FromHandle;
        }

        /// <summary>
        /// When a window exists, InvokeRequired decides the answer. Otherwise the result is true
        /// only when the fallback context itself is installed as Current on the calling thread.
        /// </summary>
        public bool IsOnUiThread
        {
            get
            {
                Control? window = Window();
                if (window != null)
                    return !window.InvokeRequired;
                return _fallback != null && ReferenceEquals(_fallback, Current);
            }
        }

        /// <summary>
        /// Posting is asynchronous and prefers the window's BeginInvoke. If that throws
        /// InvalidOperationException, the cache is cleared and the same call falls through to the
        /// fallback.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state)
        {
            if (d == null)
                throw new ArgumentNullException(nameof(d));

            Control? window = Window();
            if (window != null)
            {
                try
                {
                    window.BeginInvoke(d, state);
                    // Say logs only on a change of path. For example, the first window post logs,
                    // later window posts stay silent, a fallback post (code 2) logs, and the next
                    // window post logs again.
                    Say(1, "UI work is dispatched through MusicBee's main window");
                    return;
                }
                catch (InvalidOperationException)
                {
                    // The cached window is gone; the Initialise context
                    // remains the fallback.
                    Volatile.Write(ref _window, null);
                }
            }

            // No window and no fallback means the work cannot run anywhere, so the caller gets an
            // exception rather than a silent drop.
            if (_fallback == null)
                throw new InvalidOperationException(
                    "MusicBee's window is not available for UI work.");
            Say(
                2,
                "MusicBee's main window is not available yet; UI work is dispatched through the Initialise context");
            _fallback.Post(d, state);
        }

        /// <summary>
        /// Send is synchronous. On the window's own thread it runs the callback inline, because a
        /// blocking Invoke is not needed there; from other threads it blocks on Invoke. Unlike
        /// Post, it neither logs nor clears the cache.
        /// </summary>
        public override void Send(SendOrPostCallback d, object? state)
        {
            if (d == null)
                throw new ArgumentNullException(nameof(d));

            Control? window = Window();
            if (window != null)
            {
                if (!window.InvokeRequired)
                {
                    d(state);
                    return;
                }
                window.Invoke(d, state);
                return;
            }
            if (_fallback == null)
                throw new InvalidOperationException(
                    "MusicBee's window is not available for UI work.");
            _fallback.Send(d, state);
        }

        /// <summary>
        /// Returns the same instance because copies would only repeat the lookup; sharing keeps a
        /// single window cache and a single log state.
        /// </summary>
        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        /// <summary>
        /// Reuses the cached window while its handle exists and it is not disposed, and otherwise
        /// resolves it again from the handle. A zero handle or an exception from either delegate
        /// counts as no window. Only a usable window is cached, so an early call made before the
        /// host window exists is retried on the next call.
        /// </summary>
        private Control? Window()
        {
            Control? window = Volatile.Read(ref _window);
            if (window != null && window.IsHandleCreated
                && !window.IsDisposed)
                return window;
            try
            {
                IntPtr handle = _windowHandle();
                window = handle == IntPtr.Zero
                    ? null
                    : _controlFromHandle(handle);
            }
            catch
            {
                window = null;
            }
            if (window == null || !window.IsHandleCreated
                || window.IsDisposed)
                return null;
            Volatile.Write(ref _window, window);
            return window;
        }

        /// <summary>
        /// Interlocked.Exchange stores the new code and returns the old one, so a matching old code
        /// means this message was already logged. Exceptions from the log delegate are swallowed so
        /// that logging cannot break dispatch.
        /// </summary>
        private void Say(int what, string line)
        {
            if (Interlocked.Exchange(ref _said, what) == what)
                return;
            try
            {
                _log?.Invoke(line);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Serves as the bridge's data source and command target for the native cast output: it owns
    /// the published bridge registration and the preferred-speaker helper, and it releases both on
    /// Dispose.
    /// </summary>
    internal sealed class NativeCastOutputProvider : IDisposable
    {
        private readonly HubSettings _settings;
        private readonly ClientActivityRegistry _clients;
        private readonly NativeCastQueueConfiguration _queue;
        private readonly SynchronizationContext? _ui;
        private readonly Func<string?, Task> _open;
        /// <summary>
        /// Holds the queue mode chosen by an "arm" command. OpenOnUiAsync takes it and clears it
        /// atomically, so one arm applies to one picker open.
        /// </summary>
        private string? _pickerIntent;
        private readonly Func<Task>? _configureConnection;
        private readonly Func<Control?>? _window;
        private readonly NativeCastPlayback? _playback;
        /// <summary>
        /// Takes a method, a path, an optional body and a fourth number, and returns a status code
        /// with the response text. RunControlAsync treats any status other than 200 as a refusal.
        /// </summary>
        private readonly Func<string,string,string?,int,(int,string?)>
            _shellRequest;
        private readonly ConsoleStartIntent _startIntent;
        /// <summary>
        /// The bridge registration. Its IsCurrent property is checked before commands run and is
        /// also passed to playback as a delegate, so a revoked registration stops stale work.
        /// </summary>
        private readonly ZalreRio.Core.CastNativeOutputBridge.Publication _publication;
        private readonly NativeCastPreferredSpeaker _preferred;

        /// <summary>
        /// Order matters here. The preferred speaker must exist before Publish, because Read merges
        /// _preferred.Read() and the bridge may call Read as soon as it is published. A failure to
        /// create the wake service only logs a warning and leaves WakeService unset.
        /// </summary>
        internal NativeCastOutputProvider(
            string storagePath,
            HubSettings settings, ClientActivityRegistry clients,
            NativeCastQueueConfiguration queue, SynchronizationContext? ui,
            Func<string?, Task> open, Action<string>? log,
            Func<string,string,string?,int,(int,string?)> shellRequest,
            Func<Control?>? window = null,
            NativeCastPlayback? playback = null,
            Func<Task>? configureConnection = null,
            ConsoleStartIntent? startIntent = null)
        {
            _settings = settings
                ?? throw new ArgumentNullException(nameof(settings));
            _clients = clients
                ?? throw new ArgumentNullException(nameof(clients));
            // The delegate reads the registry on every call, so the queue authority always sees
            // the live cast queue mode rather than a value captured now.
            _settings.CastQueueAuthority.LiveCastMode = () => _clients.LiveCastQueueMode;
            _queue = queue
                ?? throw new ArgumentNullException(nameof(queue));
            _ui = ui;
            _window = window;
            _playback = playback;
            _open = open ?? throw new ArgumentNullException(nameof(open));
            _shellRequest = shellRequest
                ?? throw new ArgumentNullException(nameof(shellRequest));
            _configureConnection = configureConnection;
            _startIntent = startIntent ?? ConsoleStartIntent.Shared;
            _preferred = new NativeCastPreferredSpeaker(settings,
                storagePath, _shellRequest);
            // Reads a fresh registry snapshot each time the preferred speaker asks for the current
            // cast.
            _preferred.CurrentCast = () => _clients.Snapshot().Cast;
            try
            {
                _preferred.WakeService = WakeServiceFactory.For(
                    WakeFolder(settings, storagePath));
            }
            catch (Exception error)
            {
                HubLogger.GetLogger("Wake").Warn(
                    "Device wake unavailable: {Message}", error.Message);
            }
            // Optional callbacks are passed as null when playback or connection setup was not
            // supplied, so the bridge sees those features as absent. Read's "playbackCapable" and
            // "followCapable" keys report the same thing.
            _publication = CastNativeOutputBridge.Publish(storagePath, Read,
                OpenOnUiAsync, ChangeAsync, RefreshAsync,
                line =>
                {
                    // Only the publish and revoke lines reach the caller's log; every other bridge
                    // line goes to the debug logger.
                    if (line.StartsWith(
                        "native Cast bridge published",
                        StringComparison.Ordinal)
                        || line.StartsWith(
                            "native Cast bridge revoked",
                            StringComparison.Ordinal))
                    {
                        log?.Invoke(line);
                        return;
                    }
                    HubLogger.GetLogger("MBXCast").Debug(line);
                },
                _playback == null ? null : RunPlaybackAsync,
                _configureConnection == null
                    ? null : () => PostOnUiAsync(_configureConnection, false),
                _playback == null ? null : RunFollowAsync,
                RunControlAsync, line => HubLogger.GetLogger("MBXCast").Trace(line),
                RunPreferredAsync,
                () => HubLogger.EffectiveLevel.ToString(),
                _playback == null ? null : RunPlaybackForItemAsync);
        }

        /// <summary>
        /// Builds the complete state the bridge shows, and every command callback returns it as a
        /// readback.
        /// </summary>
        private IReadOnlyDictionary<string, object?> Read()
        {
            // Takes one snapshot so that all cast fields below come from the same moment.
            CastClientSnapshot? cast = _clients.Snapshot().Cast;
            CastPlaybackSnapshot? playback = cast?.Playback;
            NativeCastQueueConfigurationState queue = _queue.State;
            ZalreRio.Core.ShellTarget engine = ZalreRio.Core.ShellAddressRules.Resolve(
                _settings.ShellAddress, _settings.RestPort);
            // With no cast, "active" and "fresh" are false, "receivedUtcTicks" is 0 and
            // "startSource" is "unknown". "policy" uses the cast's reported policy only when the
            // cast is fresh and has reported one, and otherwise falls back to the local queue
            // configuration.
            var read = new Dictionary<string, object?>
            {
                ["bridgeMachine"] = Environment.MachineName,
                ["controllerMachine"] = cast?.Controller?.MachineName,
                ["controllerAddress"] = cast?.Controller?.Address,
                ["controllerPort"] = cast?.Controller?.Port,
                ["startSource"] = cast?.StartSource ?? "unknown",
                ["engineAddress"] = engine.Host + ":" + engine.Port,
                ["engineLocation"] = engine.IsLoopback ? "local" : "remote",
                // True while the engine address could not be read.
                ["engineAddressFallback"] = engine.Refusal
                    == ZalreRio.Core.ShellAddressRefusal.Unreadable,
                ["enabled"] = _settings.Cast?.Enabled ?? true,
                ["active"] = cast != null,
                ["fresh"] = cast?.IsFresh ?? false,
                ["receiverName"] = cast?.Name,
                ["receiverAddress"] = cast?.Address,
                ["playerState"] = cast?.PlayerState,
                // UTC ticks keep cross-language precision for both sides.
                ["receivedUtcTicks"] = cast?.ReceivedUtc.Ticks ?? 0L,
                ["volume"] = cast?.Volume,
                ["muted"] = cast?.Muted,
                ["admissionSequence"] = cast?.AdmissionSequence,
                ["sessionId"] = cast?.SessionId,
                ["receiverId"] = cast?.ReceiverId,
                ["playbackAvailable"] = cast?.IsFresh == true && playback != null,
                ["playbackCapable"] = _playback != null,
                ["attachmentCapable"] = _playback != null,
                ["followCapable"] = _playback?.FollowAvailable ?? false,
                ["itemId"] = playback?.ItemId,
                ["nativeIndex"] = playback?.NativeIndex,
                ["positionMs"] = playback?.PositionMs,
                ["durationMs"] = playback?.DurationMs,
                ["cueStartMs"] = playback?.CueStartMs,
                ["estimatedPositionMs"] = cast?.EstimatedPositionMs,
                ["castMode"] = cast?.QueueMode,
                ["musicBeeOwned"] = cast?.MusicBeeOwned ?? false,
                ["reportedMusicBeeOwned"] = cast?.ReportedMusicBeeOwned,
                ["connectedIdleVersion"] = cast?.ConnectedIdleVersion ?? 0,
                ["destinationId"] = cast?.DestinationId,
                ["idlePlaybackAvailable"] = cast?.IsFresh == true
                    && cast.IdlePlaybackAvailable
                    && _playback != null,
                ["mode"] = NativeCastQueueConfiguration.ModeText(queue.Mode),
                ["policy"] = cast?.IsFresh == true
                    && cast.RemoteQueuePolicy != null
                        ? cast.RemoteQueuePolicy
                        : NativeCastQueueConfiguration.PolicyText(queue.RemotePolicy),
                ["pending"] = queue.Pending,
                ["message"] = queue.Message,
                ["messageError"] = queue.MessageError,
                ["autoHandoff"] = _settings.Cast?.AutoOutputHandoff ?? true,
                // The effective Advanced Queue driver for the settings caption.
                ["queueDriver"] = ZalreRio.Core.QueueDriver.Describe(
                    ZalreRio.Core.QueueDriver.Effective(
                        _settings.AutoQ?.Enabled ?? false,
                        _settings.AutoQ?.PickMode
                            ?? ZalreRio.Core.AutoQPickMode.Off,
                        _settings.Shuffle?.Enabled ?? false))
            };
            // Preferred-speaker entries are merged last, so any key they share with the entries
            // above replaces the value set above.
            foreach (var pair in _preferred.Read())
                read[pair.Key] = pair.Value;
            return read;
        }

        /// <summary>
        /// Passes the command to the preferred speaker and returns a fresh readback. There is no
        /// enabled check here, so preferred-speaker settings stay editable while casting is
        /// disabled.
        /// </summary>
        private async Task<
            IReadOnlyDictionary<string, object?>>
            RunPreferredAsync(string action, string body)
        {
            await _preferred.CommandAsync(action, body)
                .ConfigureAwait(false);
            return Read();
        }

        /// <summary>
        /// Only an explicit false blocks. When Cast settings are missing, casting counts as
        /// enabled, which matches the true default that Read reports for "enabled".
        /// </summary>
        private void RequireEnabled()
        {
            if (_settings.Cast?.Enabled == false)
                throw new InvalidOperationException(
                    "Casting is disabled in ZalreRio settings.");
        }

        /// <summary>
        /// Accepts only "seek" and passes expectedItemId through to playback. The null-forgiving
        /// _playback is sound because this callback is published only when playback exists.
        /// </summary>
        private Task<IReadOnlyDictionary<string,object?>> RunPlaybackForItemAsync(
            string action, string session, string request, string? source,
            long position, int expectedItemId)
        {
            RequireEnabled();
            if (action != "seek") throw new ArgumentOutOfRangeException(nameof(action));
            return _playback!.RunAsync(action, session, request, source,
                position, () => _publication.IsCurrent, expectedItemId);
        }

        /// <summary>
        /// "play" runs on the thread pool through the preferred speaker's RunPlayAsync wrapper;
        /// every other action calls playback directly on the caller's thread.
        /// </summary>
        private Task<IReadOnlyDictionary<string,object?>> RunPlaybackAsync(
            string action, string session, string request, string? source,
            long position)
        {
            RequireEnabled();
            Func<Task<IReadOnlyDictionary<string,object?>>> run = () =>
                _playback!.RunAsync(action, session, request, source, position,
                    () => _publication.IsCurrent);
            return action == "play"
                ? Task.Run(() => _preferred.RunPlayAsync(run))
                : run();
        }

        /// <summary>
        /// Uses the directory that holds the settings file. Without a settings path it uses a
        /// ZalreRio folder under storagePath, or under "." when storagePath is null.
        /// </summary>
        private static string WakeFolder(HubSettings settings, string storagePath)
        {
            if (string.IsNullOrEmpty(settings.SettingsPath))
                return Path.Combine(storagePath ?? ".", "ZalreRio");
            return Path.GetDirectoryName(settings.SettingsPath)!;
        }

        /// <summary>
        /// Accepts two phases, "prepare" and "apply", and any other phase throws. The checked cast
        /// makes an item id outside the int range, such as 3000000000, throw OverflowException
        /// instead of wrapping.
        /// </summary>
        private Task<IReadOnlyDictionary<string,object?>> RunFollowAsync(
            string phase,string session,string request,long itemId)
        {
            RequireEnabled();
            if (phase=="prepare")
                return _playback!.FollowPrepareAsync(session,request,checked((int)itemId),
                    () => _publication.IsCurrent);
            if (phase=="apply")
                return _playback!.FollowApplyAsync(session,request,
                    () => _publication.IsCurrent);
            throw new ArgumentOutOfRangeException(nameof(phase));
        }

        /// <summary>
        /// "arm" only records the picker intent and returns at once. Every other action becomes a
        /// request, which is validated against the current cast on the thread pool and then sent
        /// through the shell delegate.
        /// </summary>
        private Task<IReadOnlyDictionary<string, object?>>
            RunControlAsync(
                string action, string expectedSession, double value)
        {
            RequireEnabled();
            // Arming records the queue mode the picker opens with;
            // re-arming overwrites it.
            if (action == "arm")
            {
                // A value of 0 arms Shared mode, and any other value, including 1 or 0.5, arms
                // Dedicated mode.
                _pickerIntent = _startIntent.Arm(
                    value == 0 ? CastQueueMode.Shared
                        : CastQueueMode.Dedicated);
                return Task.FromResult<IReadOnlyDictionary<string, object?>>(Read());
            }
            string? method = null;
            string? path = null;
            string? body = null;
            // Release and stop post to the same path, but release sends the key
            // expectedDestination while stop sends expectedSession.
            if (action == "release")
            {
                method = "POST";
                path = "/meta/cast/stop";
                body = System.Text.Json.JsonSerializer.Serialize(
                    new { expectedDestination = expectedSession });
            }
            else if (action == "stop")
            {
                method = "POST";
                path = "/meta/cast/stop";
                body = System.Text.Json.JsonSerializer.Serialize(
                    new { expectedSession });
            }
            else if (action == "volume")
            {
                method = "PUT";
                path = "/meta/cast/volume";
                body = System.Text.Json.JsonSerializer.Serialize(
                    new { level = value, expectedSession });
            }
            else if (action == "mute")
            {
                method = "PUT";
                path = "/meta/cast/mute";
                body = System.Text.Json.JsonSerializer.Serialize(
                    new { muted = value != 0, expectedSession });
            }
            else
                throw new ArgumentOutOfRangeException(nameof(action));
            return Task.Run<IReadOnlyDictionary<string, object?>>(() =>
            {
                CastClientSnapshot? snapshot = _clients.Snapshot().Cast;
                // The command is rejected when the publication was revoked, when no fresh cast
                // exists, when the expected id is blank, or when the expected id differs from the
                // live one.
                if (!_publication.IsCurrent || snapshot?.IsFresh != true
                    || string.IsNullOrWhiteSpace(expectedSession)
                    // Release expects the destination identity; Stop and
                    // the writes expect the session.
                    || (action == "release" ? snapshot!.DestinationId
                        : snapshot!.SessionId) != expectedSession)
                    throw new InvalidOperationException(
                        "The cast changed. Refresh Cast status before trying again.");
                // Keep the preferred speaker from resuming a cast that is
                // being stopped.
                if (action == "stop" || action == "release")
                    _preferred.Suppress("Casting stopped");
                (int what, string? response) =
                    _shellRequest(method!, path!, body, 10000);
                // The timestamp is taken after the request returns. It later decides whether the
                // readback predates this command.
                long controlStarted = DateTime.UtcNow.Ticks;
                // A refusal uses the message at error.message in the response when that value is a
                // string. Empty or non-JSON text raises JsonException, which is swallowed, and the
                // generic message is used instead.
                if (what != 200)
                {
                    string? message = null;
                    try
                    {
                        using JsonDocument error = JsonDocument.Parse(response ?? "");
                        if (error.RootElement.TryGetProperty("error", out JsonElement e)
                            && e.TryGetProperty("message", out JsonElement m)
                            && m.ValueKind == JsonValueKind.String)
                            message = m.GetString();
                    }
                    catch (JsonException) { }
                    throw new InvalidOperationException(
                        message ?? $"The Cast controller refused {action}.");
                }
                // Stop and release return the readback as it is. Only volume and mute go on to the
                // session and confirmation checks below.
                IReadOnlyDictionary<string, object?> readback = Read();
                if (action != "volume" && action != "mute")
                    return readback;
                // A successful HTTP response is not application success: only
                // the same, fresh session's readback may move the native
                // track-volume element.
                object? active = readback["active"];
                if (!(active is bool isActive && isActive)
                    || readback["fresh"] is not bool fresh || !fresh
                    || !string.Equals(readback["sessionId"] as string,
                        expectedSession, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "The cast changed while its volume control was running.");
                // Copies the readback because IReadOnlyDictionary cannot be changed, and the
                // confirmation fields must be added.
                var result = new Dictionary<string, object?>();
                foreach (KeyValuePair<string, object?> pair in readback)
                    result.Add(pair.Key, pair.Value);
                // Starts as false and becomes true only when the response body proves the receiver
                // applied the change for this same session.
                result["controlConfirmed"] = false;
                try
                {
                    using JsonDocument document = JsonDocument.Parse(response ?? "");
                    JsonElement root = document.RootElement;
                    // The response must have success set to true and a data object in which active
                    // is true and sessionId equals the expected session. Any other shape returns
                    // the result unconfirmed.
                    if (!root.TryGetProperty("success", out JsonElement success)
                        || success.ValueKind != JsonValueKind.True
                        || !root.TryGetProperty("data", out JsonElement data)
                        || data.ValueKind != JsonValueKind.Object
                        || !data.TryGetProperty("active", out JsonElement current)
                        || current.ValueKind != JsonValueKind.True
                        || !data.TryGetProperty("sessionId", out JsonElement id)
                        || id.ValueKind != JsonValueKind.String
                        || id.GetString() != expectedSession)
                        return result;
                    // A volume counts only if it is a finite number from 0 to 1. For example, 1.5
                    // or a string gives null.
                    double? actualVolume = data.TryGetProperty(
                            "volume", out JsonElement v)
                        && v.ValueKind == JsonValueKind.Number
                        && v.TryGetDouble(out double amount)
                        && !double.IsNaN(amount) && !double.IsInfinity(amount)
                        && amount >= 0 && amount <= 1 ? amount : (double?)null;
                    bool? actualMuted = data.TryGetProperty(
                            "muted", out JsonElement muted)
                        && (muted.ValueKind == JsonValueKind.True
                            || muted.ValueKind == JsonValueKind.False)
                        ? muted.GetBoolean() : (bool?)null;
                    // Confirmation needs the value belonging to the action that ran. For example,
                    // a mute response that carries only a volume stays unconfirmed.
                    if (action == "volume" ? actualVolume == null
                            : actualMuted == null)
                        return result;
                    result["controlConfirmed"] = true;
                    // If the readback arrived at or before controlStarted, the confirmed values
                    // replace its volume and mute, and its timestamp becomes controlStarted, so
                    // the bridge treats the result as newer than that old readback.
                    if ((long)readback["receivedUtcTicks"] <= controlStarted)
                    {
                        // The confirmed values replace a readback received
                        // before this command.
                        if (actualVolume != null)
                            result["volume"] = actualVolume.Value;
                        if (actualMuted != null)
                            result["muted"] = actualMuted.Value;
                        result["receivedUtcTicks"] = controlStarted;
                    }
                    HubLogger.GetLogger("MBXCast").Debug(
                        "Native {Action} confirmed by receiver; session={Session}; level={Level}; muted={Muted}",
                        action, expectedSession, actualVolume, actualMuted);
                }
                catch (JsonException)
                {
                    HubLogger.GetLogger("MBXCast").Debug(
                        "Native {Action} returned no usable feedback; session={Session}",
                        action, expectedSession);
                }
                catch (InvalidOperationException)
                {
                    HubLogger.GetLogger("MBXCast").Debug(
                        "Native {Action} returned incompatible feedback; session={Session}",
                        action, expectedSession);
                }
                return result;
            });
        }

        /// <summary>
        /// The intent is taken and cleared in one atomic step, so each arm serves a single open. An
        /// open without a prior arm passes null.
        /// </summary>
        private Task OpenOnUiAsync()
        {
            string? intent = Interlocked.Exchange(ref _pickerIntent, null);
            return PostOnUiAsync(() => _open(intent), requiresCasting: true);
        }

        /// <summary>
        /// The enabled state is checked both before posting and again on the UI thread, because
        /// settings can change in between. RunContinuationsAsynchronously keeps awaiting code from
        /// running inline inside the UI callback.
        /// </summary>
        private Task PostOnUiAsync(Func<Task> action, bool requiresCasting)
        {
            if (requiresCasting)
                RequireEnabled();
            var completion = new TaskCompletionSource<object?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Async UI work has no WindowsFormsSynchronizationContext
            // operation exception filter, so every exit must be normalized here.
            Action launch = async () =>
            {
                try
                {
                    // The publication may be revoked between posting and running, in which case
                    // the open fails instead of showing a picker for a closed bridge.
                    if (_publication?.IsCurrent != true)
                        throw new InvalidOperationException(
                            "ZalreRio closed before Cast Control could open.");
                    if (requiresCasting)
                        RequireEnabled();
                    await action();
                    completion.TrySetResult(null);
                }
                catch (Exception error)
                {
                    completion.TrySetException(error);
                }
            };
            try
            {
                Control? window = null;
                // An exception from the window delegate is treated the same as having no window.
                try { window = _window?.Invoke(); } catch { }
                // Prefers the window's BeginInvoke, then the UI context. With neither available
                // the task faults and the user is asked to retry.
                if (window != null && window.IsHandleCreated && !window.IsDisposed)
                {
                    window.BeginInvoke(launch);
                }
                else if (_ui != null)
                {
                    _ui.Post(_ => launch(), null);
                }
                else
                {
                    completion.TrySetException(new InvalidOperationException(
                        "MusicBee's window is not available yet. Try Cast Control again."));
                }
            }
            catch (Exception error)
            {
                // If BeginInvoke or Post throws, the task faults, so callers always get their
                // errors through the returned task rather than as a synchronous throw.
                completion.TrySetException(error);
            }
            return completion.Task;
        }

        /// <summary>
        /// Parses the mode and policy text, waits for the queue change to finish, and then returns
        /// the state as it stands after the change.
        /// </summary>
        private async Task<IReadOnlyDictionary<string, object?>> ChangeAsync(
            string? mode, string? policy)
        {
            RequireEnabled();
            await _queue.ChangeAsync(NativeCastQueueConfiguration.ParseMode(mode),
                NativeCastQueueConfiguration.ParsePolicy(policy))
                .ConfigureAwait(false);
            return Read();
        }

        /// <summary>
        /// Unlike the command callbacks, a refresh runs even while casting is disabled.
        /// </summary>
        private async Task<IReadOnlyDictionary<string, object?>> RefreshAsync()
        {
            await _queue.RefreshAsync().ConfigureAwait(false);
            return Read();
        }

        /// <summary>
        /// Revokes the publication first, so the bridge stops invoking callbacks before the
        /// preferred speaker they use is disposed.
        /// </summary>
        public void Dispose()
        {
            _publication.Dispose();
            _preferred.Dispose();
        }
    }
}
#pragma warning restore SA1402

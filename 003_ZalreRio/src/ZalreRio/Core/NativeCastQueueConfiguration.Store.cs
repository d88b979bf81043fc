/*
 * Keeps the native client's queue mode and remote-track policy in the shared HubSettings under one
 * lock. ChangeAsync records the choice as a pending request with a new id and then calls
 * RefreshAsync. RefreshAsync tries to write the choice to the settings file and clear the pending
 * request. When the save fails, the request is put back so it can be retried. State reports a
 * pending choice ahead of the saved values, along with the last save message. The static helpers
 * map the enums to and from their lowercase text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PRIVIVIK.Cast;

namespace ZalreRio.Core
{
    /// <summary>
    /// The native client's queue-authority choice (shared or dedicated, and where other people's tracks go),
    /// kept in HubSettings.Cast. A change is pending from the moment it is asked for until the settings file
    /// holds it; Refresh retries a pending change that could not be saved.
    /// </summary>
    public sealed class NativeCastQueueConfiguration
    {
        private readonly HubSettings _settings;
        private readonly string _storagePath;
        private readonly object _gate = new object();
        /// <summary>
        /// Text of the last save attempt; it stays null until a refresh has found a pending
        /// request.
        /// </summary>
        private string _message;
        private bool _messageError;

        public NativeCastQueueConfiguration(HubSettings settings, string storagePath)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _storagePath = storagePath;
        }

        public NativeCastQueueConfigurationState State
        {
            get
            {
                lock (_gate)
                {
                    // With no Cast section yet, the CastSettings defaults are reported.
                    CastSettings cast = _settings.Cast ?? new CastSettings();
                    NativeCastQueueConfigurationRequest pending = cast.PendingQueueConfiguration;
                    return new NativeCastQueueConfigurationState
                    {
                        Mode = pending?.Mode ?? cast.QueueMode,
                        RemotePolicy = pending?.RemotePolicy ?? cast.RemoteQueuePolicy,
                        Pending = pending != null,
                        Message = _message,
                        MessageError = _messageError
                    };
                }
            }
        }

        public Task ChangeAsync(CastQueueMode mode, CastRemoteQueuePolicy policy)
        {
            lock (_gate)
            {
                // Creates the Cast section on first use, so the pending request has a place to go.
                _settings.Cast ??= new CastSettings();
                // Replaces any earlier pending request; each change gets a fresh RequestId.
                _settings.Cast.PendingQueueConfiguration = new NativeCastQueueConfigurationRequest
                {
                    RequestId = Guid.NewGuid().ToString("N"),
                    Mode = mode,
                    RemotePolicy = policy
                };
            }
            // Called after the lock is released; RefreshAsync takes the lock again on its pool
            // thread.
            return RefreshAsync();
        }

        public Task RefreshAsync()
        {
            return Task.Run(() =>
            {
                // The lock is held through the save, so a concurrent ChangeAsync cannot replace
                // the pending request halfway through.
                lock (_gate)
                {
                    NativeCastQueueConfigurationRequest pending = _settings.Cast?.PendingQueueConfiguration;
                    if (pending == null)
                        return;
                    bool saved = _settings.Mutate(_storagePath, s =>
                    {
                        s.Cast.QueueMode = pending.Mode;
                        s.Cast.RemoteQueuePolicy = pending.RemotePolicy;
                        s.Cast.PendingQueueConfiguration = null;
                    });
                    // Puts the request back, so State still shows it as pending and the next
                    // Refresh saves it again.
                    if (!saved)
                        _settings.Cast.PendingQueueConfiguration = pending;
                    _messageError = !saved;
                    _message = saved
                        ? "Queue: " + ModeText(pending.Mode) + ", " + PolicyText(pending.RemotePolicy) + "."
                        : "The queue choice could not be saved; Refresh tries again.";
                }
            });
        }

        /// <summary>
        /// Any mode other than Dedicated reads as "shared".
        /// </summary>
        public static string ModeText(CastQueueMode mode) => mode == CastQueueMode.Dedicated ? "dedicated" : "shared";

        /// <summary>
        /// Fifo and any unlisted value read as "fifo".
        /// </summary>
        public static string PolicyText(CastRemoteQueuePolicy policy) => policy switch
        {
            CastRemoteQueuePolicy.Lifo => "lifo",
            CastRemoteQueuePolicy.AlwaysTail => "always-tail",
            _ => "fifo"
        };

        /// <summary>
        /// Exact, case-sensitive inverse of ModeText; any other text throws ArgumentException.
        /// </summary>
        public static CastQueueMode ParseMode(string mode) => mode switch
        {
            "shared" => CastQueueMode.Shared,
            "dedicated" => CastQueueMode.Dedicated,
            _ => throw new ArgumentException("mode must be shared or dedicated", nameof(mode))
        };

        public static CastRemoteQueuePolicy ParsePolicy(string policy) => policy switch
        {
            "fifo" => CastRemoteQueuePolicy.Fifo,
            "lifo" => CastRemoteQueuePolicy.Lifo,
            "always-tail" => CastRemoteQueuePolicy.AlwaysTail,
            _ => throw new ArgumentException("policy must be fifo, lifo or always-tail", nameof(policy))
        };
    }
}

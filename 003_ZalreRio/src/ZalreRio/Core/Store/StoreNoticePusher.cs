using System;
using System.Collections.Generic;
using PRIVIVIK;

namespace ZalreRio.Core.Store
{
    /// <summary>
    /// Pushes the two store notices onto the Shell's reminder surface through
    /// the Shell's `notify` payload. The per-key "already delivered" record
    /// (StoreNoticeLedger) makes one key mean one shown notice across reloads
    /// and restarts.
    /// 
    /// Push is injected (the caller passes the IPC sender); a false result is
    /// "Shell unreachable" — not an error, retried on the next load while the
    /// notice still holds.
    /// </summary>
    internal sealed class StoreNoticePusher
    {
        private static readonly Logger _logger = HubLogger.GetLogger("Hub");

        private readonly Func<MoodCache> _cache;
        private readonly Func<string> _ledgerPath;
        private readonly Func<string> _hubId;
        private readonly Func<NotifyPayload, bool> _push;
        private readonly object _gate = new object();

        /// <param name="cache">The live cache (read, not owned).</param>
        /// <param name="ledgerPath">Where the delivered-notice ledger lives; an
        /// empty path means nothing is pushed.</param>
        /// <param name="hubId">The hub's id; null falls back to a provider that
        /// returns null.</param>
        /// <param name="push">The Shell delivery — true = handed over; false =
        /// Shell unreachable.</param>
        internal StoreNoticePusher(
            Func<MoodCache> cache,
            Func<string> ledgerPath,
            Func<string> hubId,
            Func<NotifyPayload, bool> push)
        {
            _cache = cache ?? throw new ArgumentNullException("cache");
            _ledgerPath = ledgerPath ?? throw new ArgumentNullException("ledgerPath");
            // A missing hub id provider is replaced rather than refused, so DueAll then receives a
            // null hub id.
            _hubId = hubId ?? (() => null);
            _push = push ?? throw new ArgumentNullException("push");
        }

        /// <summary>
        /// Called when a tool's state changes. Once the truedat process is no
        /// longer running, the cache re-reads the store observation. Returns
        /// true when a re-read was started; never throws into the caller.
        /// </summary>
        internal bool OnToolStateChanged(ToolRunner runner, string name)
        {
            try
            {
                if (!string.Equals(name, "truedat", StringComparison.OrdinalIgnoreCase))
                    return false;
                // Only a confirmed exit triggers a re-read. A null runner gives no way to confirm
                // the exit, so nothing is re-read.
                if (runner == null || runner.IsRunning(name))
                    return false;
                MoodCache cache = _cache();
                if (cache == null)
                    return false;
                _logger.Debug("Store notices: truedat exited - re-reading the store observation");
                cache.RefreshStoreObservation();
                return true;
            }
            catch (Exception e)
            {
                _logger.Warn("Store notices: re-read after truedat exit failed ({Err})", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Determine the due notices, push each new one (per-key dedup),
        /// persist the ledger if anything was shown. Returns the count shown;
        /// never throws into the caller's I/O path.
        /// </summary>
        internal int Push()
        {
            try
            {
                MoodCache cache = _cache();
                string path = _ledgerPath();
                if (cache == null || string.IsNullOrEmpty(path))
                    return 0;

                // Load, push and save run under one lock. Otherwise two concurrent calls could
                // read the same ledger and each show the same key.
                lock (_gate)
                {
                    // Only a successfully read store result passes its record on.
                    StoreResultRecord record = cache.LastStoreResult != null && cache.LastStoreResult.Ok
                        ? cache.LastStoreResult.Record
                        : null;

                    // A load problem still returns a list to work from. Keys delivered earlier may
                    // be missing from it and so be shown again.
                    List<string> sent = StoreNoticeLedger.Load(path, out var loadProblem);
                    if (loadProblem != null)
                        _logger.Warn(
                            "Store notices: {Problem} - continuing with an empty sent list",
                            loadProblem);

                    // Both notice candidates go in as they stand, possibly null. DueAll decides
                    // which of them are due against the sent keys.
                    IReadOnlyList<StorePush> due = StoreNoticeLedger.DueAll(
                        _hubId(),
                        new[] { cache.LastStoreNotice, cache.StaleNotice },
                        record,
                        sent);
                    if (due.Count == 0)
                        return 0;

                    int shown = 0;
                    foreach (StorePush push in due)
                    {
                        NotifyPayload payload = new NotifyPayload
                        {
                            Kind = "store-notice",
                            Message = push.Text,
                        };
                        bool delivered = _push(payload);
                        if (delivered)
                        {
                            // Only a delivered key is recorded. An undelivered one stays due and
                            // is offered again on the next Push.
                            sent.Add(push.Key);
                            shown++;
                            _logger.Info("Store notice shown: {Key}", push.Key);
                        }
                        else
                        {
                            _logger.Info(
                                "Store notice not shown (Shell unreachable); retried on the next load: {Key}",
                                push.Key);
                        }
                    }

                    // The ledger is written only when something new was shown. A failed save is
                    // logged, not thrown, so shown keys can come back after a restart.
                    if (shown > 0)
                    {
                        string save = StoreNoticeLedger.Save(path, sent);
                        if (save != null)
                            _logger.Warn("Store notices: {Error}", save);
                    }
                    return shown;
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Store notices: push failed ({Err})", e.Message);
                return 0;
            }
        }

        /// <summary>
        /// The ledger's location: store-notices.json beside the hub's
        /// settings file; null when there is no settings path.
        /// </summary>
        internal static string LedgerPathFor(string settingsPath)
        {
            // The file goes in the directory part of the settings path, e.g. a settings file
            // hub\settings.json gives hub\store-notices.json.
            return string.IsNullOrEmpty(settingsPath)
                ? null
                : System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(settingsPath), "store-notices.json");
        }
    }
}

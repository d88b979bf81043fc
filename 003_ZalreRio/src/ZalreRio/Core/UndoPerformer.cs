/*
 * Reverses the most recent journalled user action: it takes an entry from the journal, dispatches
 * on its kind to a MusicBee call that restores the previous state, and returns a result with a
 * message. Exceptions from any reversal are caught in Undo, logged, and the entry is re-offered to
 * the journal so it can be tried again. Queue undo is the involved case: it checks that the
 * journal still matches the live queue, removes the current upcoming rows, puts the before-list
 * back, and brackets those writes with the queue observer's restore calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalreRio.Core
{
    public sealed class UndoPerformer
    {
        private const char Star = '★';
        private static readonly Logger _logger = HubLogger.GetLogger("Actions");
        private readonly IMusicBeeApi _api;
        private readonly ActionJournal _journal;
        private readonly QueueUndoObserver _queueUndo;
        private readonly IMBXQueueApi _mbxq;
        /// <summary>
        /// Optional callbacks: a pending seek for a restored skip, and a note of the volume and
        /// mute state after a volume or mute undo.
        /// </summary>
        private readonly Action<string, int> _registerPendingSeek;
        private readonly Action<float, bool> _noteVolumeRestored;

        public UndoPerformer(IMusicBeeApi api, ActionJournal journal, QueueUndoObserver queueUndo,
            IMBXQueueApi mbxq = null, Action<string, int> registerPendingSeek = null, Action<float, bool> noteVolumeRestored = null)
        {
            if (api == null) throw new ArgumentNullException("api");
            if (journal == null) throw new ArgumentNullException("journal");
            _api = api;
            _journal = journal;
            _queueUndo = queueUndo;
            _mbxq = mbxq;
            _registerPendingSeek = registerPendingSeek;
            _noteVolumeRestored = noteVolumeRestored;
        }

        public UndoResult UndoLast()
        {
            return Undo(_journal.TakeUndoable());
        }

        /// <summary>
        /// Passes the expected id to the journal's TakeUndoable; a null entry gives a null result.
        /// </summary>
        public UndoResult UndoLast(long expectedId)
        {
            return Undo(_journal.TakeUndoable(expectedId));
        }

        private UndoResult Undo(ActionEntry entry)
        {
            // Null means nothing to undo; a throwing reversal, including an unknown kind from
            // Perform, is re-offered and answered with a not-done result carrying the exception
            // message.
            if (entry == null) return null;
            try
            {
                var result = Perform(entry);
                return result;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Undo failed for {Kind}: {Description}", entry.Kind, entry.Description);
                _journal.Reoffer(entry.Id);
                return new UndoResult { Done = false, Message = "Couldn't undo: " + ex.Message, Kind = entry.Kind };
            }
        }

        private UndoResult Perform(ActionEntry entry)
        {
            switch (entry.Kind)
            {
                case UndoKind.Queue: return UndoQueue(entry);
                case UndoKind.Volume: return UndoVolume(entry);
                case UndoKind.Mute: return UndoMute(entry);
                case UndoKind.Ban: return UndoBan(entry);
                case UndoKind.Rating: return UndoRating(entry);
                case UndoKind.Love: return UndoLove(entry);
                case UndoKind.Skip: return UndoSkip(entry);
                default: throw new NotSupportedException("no reversal for " + entry.Kind);
            }
        }

        private UndoResult UndoQueue(ActionEntry entry)
        {
            // Returning null through QueueExpired looks to callers like nothing to undo, and no
            // queue writes have been made yet.
            if (!_journal.IsQueueCurrent(entry)) return QueueExpired("Playback or the queue changed");

            QueueUndoSnapshot current;
            string failure;
            if (!QueueUndoSnapshot.TryRead(_api, out current, out failure))
            {
                _logger.Warn("Queue Undo refused an incomplete snapshot: {Reason}", failure);
                // An unreadable snapshot also tells the journal the queue changed and resets the
                // observer baseline.
                _journal.NotifyQueueChanged();
                if (_queueUndo != null) _queueUndo.ResetBaseline();
                return QueueExpired(failure);
            }

            IReadOnlyList<string> before;
            if (!_journal.TryGetCurrentQueueBefore(entry, out before))
                return QueueExpired("Playback or the queue changed while reading");

            var upcomingIndices = current.Indices;
            var beforeUpcoming = new List<string>(before);
            // The observer's restore bracket is opened only when rows will be removed or put back,
            // and closed in finally.
            bool suppress = upcomingIndices.Count > 0 || beforeUpcoming.Count > 0;
            if (suppress && _queueUndo != null) _queueUndo.BeginUndoRestore();
            try
            {
                // Indices are removed from highest to lowest so earlier removals don't shift later
                // ones: with rows 3 and 5, removing 5 first keeps 3 pointing at the same track.
                var ordered = new List<int>(upcomingIndices);
                ordered.Sort();
                for (int i = ordered.Count - 1; i >= 0; i--)
                {
                    // A refused removal is only logged; the undo carries on.
                    if (!_api.NowPlayingList_RemoveAt(ordered[i]))
                        _logger.Warn("Undo: MusicBee refused to remove row {Index}", ordered[i]);
                }

                // If the before-list can't be put back and nothing was removed, throwing lets Undo
                // re-offer the entry; otherwise the snapshot's URLs are queued again and a
                // not-done result is returned without re-offering.
                if (beforeUpcoming.Count > 0 && !PutBack(beforeUpcoming.ToArray(), "the before-list"))
                {
                    if (upcomingIndices.Count == 0)
                        throw new InvalidOperationException("MusicBee did not put the queue back");

                    var undone = new List<string>(current.Urls).ToArray();
                    if (PutBack(undone, "the rows undo removed"))
                    {
                        _logger.Warn("Undo: MusicBee refused {Count} tracks; the {Was} upcoming rows went back as they were",
                            beforeUpcoming.Count, undone.Length);
                        return NotDone("Couldn't undo");
                    }
                    _logger.Error("Undo: MusicBee refused {Count} tracks and the {Was} upcoming rows undo removed; the upcoming queue is empty",
                        beforeUpcoming.Count, undone.Length);
                    return NotDone("Couldn't undo");
                }
            }
            finally
            {
                if (suppress && _queueUndo != null) _queueUndo.EndUndoRestore();
            }

            _logger.Info("Undo: queue restored, {Count} tracks put back (upcoming was {Was})",
                beforeUpcoming.Count, upcomingIndices.Count);
            return Ok(UndoKind.Queue, "Put back " + Tracks(beforeUpcoming.Count));
        }

        /// <summary>
        /// Queues the URLs next, falling back to last; false only when both calls are refused.
        /// </summary>
        private bool PutBack(string[] urls, string what)
        {
            if (_api.NowPlayingList_QueueFilesNext(urls)) return true;
            _logger.Warn("Undo: MusicBee refused to queue {What} next ({Count} tracks); trying last", what, urls.Length);
            return _api.NowPlayingList_QueueFilesLast(urls);
        }

        private static UndoResult NotDone(string message)
        {
            return new UndoResult { Done = false, Message = message, Kind = UndoKind.Queue };
        }

        /// <summary>
        /// Logs and returns null, so the caller sees no result rather than a failure.
        /// </summary>
        private UndoResult QueueExpired(string reason)
        {
            _logger.Info("Queue Undo expired: {Reason}; no queue writes made", reason);
            return null;
        }

        private UndoResult UndoVolume(ActionEntry entry)
        {
            // Mute is read before the change and passed on with the restored volume, because
            // volume undo leaves mute as it is.
            bool wasMuted = _api.Player_GetMute();
            if (!_api.Player_SetVolume(entry.PreviousVolume))
                throw new InvalidOperationException("MusicBee did not change the volume");
            if (_noteVolumeRestored != null) _noteVolumeRestored(entry.PreviousVolume, wasMuted);
            return Ok(UndoKind.Volume, "Volume back to " + Percent(entry.PreviousVolume));
        }

        private UndoResult UndoMute(ActionEntry entry)
        {
            // Mute undo likewise reports the current volume alongside the restored mute flag.
            float level = _api.Player_GetVolume();
            if (!_api.Player_SetMute(entry.PreviousMute))
                throw new InvalidOperationException("MusicBee did not change the mute");
            if (_noteVolumeRestored != null) _noteVolumeRestored(level, entry.PreviousMute);
            return Ok(UndoKind.Mute, entry.PreviousMute ? "Muted" : "Unmuted");
        }

        private UndoResult UndoBan(ActionEntry entry)
        {
            // Unban needs the optional queue API; missing, unavailable or refused all throw, which
            // re-offers the entry.
            if (_mbxq == null || !_mbxq.IsAvailable) throw new InvalidOperationException("the ban list is not available");
            if (!_mbxq.UnbanTrack(entry.TrackUrl)) throw new InvalidOperationException("the track was not unbanned");
            return Ok(UndoKind.Ban, "Unbanned " + TitleFrom(entry, "banned "));
        }

        private UndoResult UndoRating(ActionEntry entry)
        {
            WriteTag(entry, MetaDataType.Rating);
            // A previous value of '3' gives three stars; an empty or non-numeric one gives 'Rating
            // cleared'.
            var stars = Stars(entry.PreviousValue);
            return Ok(UndoKind.Rating, stars.Length > 0 ? "Rating back to " + stars : "Rating cleared");
        }

        private UndoResult UndoLove(ActionEntry entry)
        {
            WriteTag(entry, MetaDataType.RatingLove);
            var title = TitleFrom(entry, "unloved ", "loved ");
            // The message follows the restored value: a previous value starting with L reads
            // 'Loved', anything else 'Unloved'.
            var loved = UndoRecordingRules.IsLoveFlag(entry.PreviousValue);
            return Ok(UndoKind.Love, (loved ? "Loved " : "Unloved ") + title);
        }

        private void WriteTag(ActionEntry entry, MetaDataType field)
        {
            // The journal is told to expect a restore for this kind and track before the tag is
            // written. A null previous value writes an empty string, and the commit's result is
            // not checked.
            _journal.ExpectRestore(entry.Kind, entry.TrackUrl);
            if (!_api.Library_SetFileTag(entry.TrackUrl, field, entry.PreviousValue ?? string.Empty))
                throw new InvalidOperationException("MusicBee did not write the tag");
            _api.Library_CommitTagsToFile(entry.TrackUrl);
        }

        private UndoResult UndoSkip(ActionEntry entry)
        {
            var current = _api.NowPlaying_GetFileUrl();
            // If a different track is playing, the journal is told to expect its restore too.
            if (!string.IsNullOrEmpty(current) && !PRIVIVIK.PathComparer.Instance.Equals(current, entry.TrackUrl))
                _journal.ExpectRestore(UndoKind.Skip, current);
            // The seek is registered before PlayNow, only for a positive position and when a
            // callback was given.
            if (entry.PositionMs > 0 && _registerPendingSeek != null)
                _registerPendingSeek(entry.TrackUrl, entry.PositionMs);
            if (!_api.NowPlayingList_PlayNow(entry.TrackUrl))
                throw new InvalidOperationException("MusicBee rejected the track");
            // Starts playback if PlayNow left the player in any state other than Playing.
            if (_api.Player_GetPlayState() != PlayState.Playing) _api.Player_PlayPause();
            return Ok(UndoKind.Skip, "Playing " + TitleFrom(entry, "skipped ") + " again");
        }

        private static UndoResult Ok(UndoKind kind, string message)
        {
            _logger.Info("Undo done: {Message}", message);
            return new UndoResult { Done = true, Message = message, Kind = kind };
        }

        private static string TitleFrom(ActionEntry entry, params string[] prefixes)
        {
            // Strips the first matching prefix from the description: 'skipped Song A' gives 'Song
            // A'; no match, or nothing left after the prefix, gives 'track'.
            var text = entry.Description ?? string.Empty;
            foreach (var prefix in prefixes)
            {
                if (text.StartsWith(prefix, StringComparison.Ordinal))
                {
                    var rest = text.Substring(prefix.Length).Trim();
                    if (rest.Length > 0) return rest;
                }
            }
            return "track";
        }

        private static string Tracks(int count)
        {
            // Gives '1 track' or '4 tracks'.
            return count.ToString(CultureInfo.InvariantCulture) + (count == 1 ? " track" : " tracks");
        }

        private static string Percent(float level)
        {
            // Rounds half away from zero and clamps to 0–100: 0.5 gives '50', 1.2 gives '100'.
            var p = (int)Math.Round(level * 100.0, MidpointRounding.AwayFromZero);
            if (p < 0) p = 0;
            if (p > 100) p = 100;
            return p.ToString(CultureInfo.InvariantCulture);
        }

        private static string Stars(string ratingValue)
        {
            double d;
            if (string.IsNullOrWhiteSpace(ratingValue) ||
                !double.TryParse(ratingValue, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return string.Empty;
            // '3.5' rounds to four stars, '7' clamps to five, negatives to none.
            var n = (int)Math.Round(d, MidpointRounding.AwayFromZero);
            if (n < 0) n = 0;
            if (n > 5) n = 5;
            return new string(Star, n);
        }
    }
}

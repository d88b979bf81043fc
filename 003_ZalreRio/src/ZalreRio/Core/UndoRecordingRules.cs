/*
 * Decision helpers for recording undoable actions: trimming the upcoming queue, telling user skips
 * from natural ends and automatic skips, and choosing which tag edits to journal.
 */
using System;
using System.Collections.Generic;

namespace ZalreRio.Core
{
    public static class UndoRecordingRules
    {
        public static readonly TimeSpan AutoSkipLifetime = TimeSpan.FromSeconds(30);
        public const int NaturalEndToleranceMs = 2000;

        /// <summary>
        /// Copies entries up to, not including, the first one equal to the now-playing URL under
        /// the path comparer; null entries become empty strings, and an empty now-playing URL keeps
        /// the whole list.
        /// </summary>
        public static List<string> TruncateAtNowPlaying(IReadOnlyList<string> upcoming, string nowPlayingUrl)
        {
            var kept = new List<string>();
            if (upcoming == null) return kept;
            for (int i = 0; i < upcoming.Count; i++)
            {
                var url = upcoming[i] ?? string.Empty;
                if (!string.IsNullOrEmpty(nowPlayingUrl) &&
                    PRIVIVIK.PathComparer.Instance.Equals(url, nowPlayingUrl)) break;
                kept.Add(url);
            }
            return kept;
        }

        public static bool IsSkip(int positionMs, int durationMs, bool countedAsPlayed)
        {
            // With a duration of 180000 ms, leaving at 179000 is within the 2000 ms tolerance and
            // is not a skip, while leaving at 60000 is one. With no duration, only the position
            // and the played flag decide.
            if (positionMs <= 0) return false;
            if (countedAsPlayed) return false;
            if (durationMs > 0 && durationMs - positionMs <= NaturalEndToleranceMs) return false;
            return true;
        }

        public static bool IsAutomaticSkip(bool inFlight, string skippedFromUrl, string leavingUrl, TimeSpan age)
        {
            if (!inFlight) return false;
            if (string.IsNullOrEmpty(skippedFromUrl) || string.IsNullOrEmpty(leavingUrl)) return false;
            // Only in-flight skips away from the same track, at most 30 seconds old and not in the
            // future, count as automatic.
            if (age < TimeSpan.Zero || age > AutoSkipLifetime) return false;
            return PRIVIVIK.PathComparer.Instance.Equals(skippedFromUrl, leavingUrl);
        }

        public static bool IsAutomaticSkipRecord(bool wasAutoSkip, bool leavingTrackBanned)
        {
            return wasAutoSkip || leavingTrackBanned;
        }

        public static bool CanTrackTagEdit(bool tagReadOk, string trackUrl)
        {
            return tagReadOk && !string.IsNullOrEmpty(trackUrl);
        }

        public struct TagEditDecision
        {
            public bool RecordRating;
            public bool RecordLove;
            public bool Loved;
        }

        public static TagEditDecision DecideTagEdit(bool hasPending,
            string oldRating, string newRating, string oldLove, string newLove)
        {
            var decision = new TagEditDecision();
            if (!hasPending) return decision;

            if (!SameTag(oldRating, newRating)) decision.RecordRating = true;
            // Love changes to or from a ban value are not journalled as love edits; all
            // comparisons ignore case and surrounding spaces.
            if (!SameTag(oldLove, newLove) && !IsBanFlag(oldLove) && !IsBanFlag(newLove))
            {
                decision.RecordLove = true;
                decision.Loved = IsLoveFlag(newLove);
            }
            return decision;
        }

        /// <summary>
        /// Only the first letter matters, ignoring case: a value starting with B is a ban, one
        /// starting with L a love.
        /// </summary>
        public static bool IsBanFlag(string loveValue)
        {
            return !string.IsNullOrEmpty(loveValue) && loveValue.StartsWith("B", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsLoveFlag(string loveValue)
        {
            return !string.IsNullOrEmpty(loveValue) && loveValue.StartsWith("L", StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameTag(string a, string b)
        {
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}

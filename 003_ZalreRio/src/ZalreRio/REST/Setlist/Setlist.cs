/*
 * Immutable holders for a parsed setlist and its timestamped entries; null strings and lists are
 * replaced by empty ones, so readers need no null checks.
 */
using System;
using System.Collections.Generic;

namespace ZalreRio.REST.Setlist
{
    public sealed class Setlist
    {
        public string SourceFileUrl { get; }
        /// <summary>
        /// Entries keep their parse order. The list is stored as passed, not copied, and can still
        /// be changed through this reference.
        /// </summary>
        public List<SetlistEntry> Entries { get; }
        public string TrailingNotes { get; }
        public DateTime ParsedAtUtc { get; }

        public Setlist(string sourceFileUrl, List<SetlistEntry> entries, string trailingNotes, DateTime parsedAtUtc)
        {
            SourceFileUrl = sourceFileUrl ?? string.Empty;
            Entries = entries ?? new List<SetlistEntry>();
            TrailingNotes = trailingNotes ?? string.Empty;
            ParsedAtUtc = parsedAtUtc;
        }
    }

    public sealed class SetlistEntry
    {
        public int IndexNumber { get; }
        public int StartTimeMs { get; }
        public string Title { get; }
        public string RawTime { get; }
        public string CueTime { get; }

        /// <summary>
        /// rawTime keeps the timestamp as written in the comment, and cueTime holds the same start
        /// as mm:ss:ff.
        /// </summary>
        public SetlistEntry(int indexNumber, int startTimeMs, string title, string rawTime = "", string cueTime = "")
        {
            IndexNumber = indexNumber;
            StartTimeMs = startTimeMs;
            Title = title ?? string.Empty;
            RawTime = rawTime ?? string.Empty;
            CueTime = cueTime ?? string.Empty;
        }
    }
}

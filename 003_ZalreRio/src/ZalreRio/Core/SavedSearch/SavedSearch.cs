/*
 * Holds one saved search as plain data: its query text, three nested settings objects for
 * delivery, schedule and playlist sync, its timestamps, and the URLs matched by its last
 * evaluation. Every nested object, list and string starts non-null except the playlist path, so a
 * fresh instance can be read without null checks anywhere else.
 */
using System;
using System.Collections.Generic;

namespace ZalreRio.Core.SavedSearch
{
    /// <summary>
    /// One saved search: its query plus delivery, schedule and playlist
    /// settings, and the state of its last evaluation.
    /// </summary>
    public class SavedSearch
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Query { get; set; } = string.Empty;

        public SavedSearchDelivery Delivery { get; set; } = new SavedSearchDelivery();
        public SavedSearchSchedule Schedule { get; set; } = new SavedSearchSchedule();
        public SavedSearchMbPlaylist MbPlaylist { get; set; } = new SavedSearchMbPlaylist();

        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? LastEvaluatedAt { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can enumerate it before any evaluation has run.
        /// </summary>
        public List<string> LastMatchUrls { get; set; } = new List<string>();
    }

    public class SavedSearchDelivery
    {
        public bool WsSubscribe { get; set; } = true;
        public bool Muted { get; set; } = false;
        public int ThrottleMaxPerHour { get; set; } = 10;
    }

    public class SavedSearchSchedule
    {
        public int IntervalMinutes { get; set; } = 60;
        public bool EvaluateOnLibraryChange { get; set; } = true;
    }

    public class SavedSearchMbPlaylist
    {
        public bool Enabled { get; set; } = false;
        /// <summary>
        /// Unlike the other strings here, this one defaults to null, so readers must null-check it
        /// even when Enabled is true.
        /// </summary>
        public string Path { get; set; } = null;
        /// <summary>
        /// Playlist sync direction; defaults to "export".
        /// </summary>
        public string SyncMode { get; set; } = "export";
    }
}

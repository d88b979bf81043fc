/*
 * Row-access and row-mapping contracts, plus codes for probe failures. A mapper names its content,
 * copy and verdict columns. Map builds a MoodCacheEntry from a content row, a copy row and a
 * display path. MapVerdict then fills in that entry from a verdict row, so the entry has to exist
 * first.
 */
using System.Collections.Generic;

namespace ZalreRio.Core.Store
{
    internal interface IStoreRow
    {
        int StorageClass(string column);
        long GetInt64(string column);
        string GetText(string column);
        byte[] GetBlob(string column);
    }
    internal interface IStoreRowMapper
    {
        IReadOnlyList<string> ContentColumns { get; }
        IReadOnlyList<string> CopyColumns { get; }
        MoodCacheEntry Map(IStoreRow content, IStoreRow copy, string displayPath);

        IReadOnlyList<string> VerdictColumns { get; }
        void MapVerdict(IStoreRow verdict, MoodCacheEntry entry);
    }

    // Outcome of an app-provided probe.
    internal enum SqliteProbeFailure
    {
        None,
        DllNotFound,
        BadImage,
        EntryPointMissing,
        Other
    }
}

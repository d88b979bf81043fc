/*
 * Tallies MusicBee library calls for one logical call path. BeginScope creates a counter, links it
 * to the counter that was current and makes the new one current through an AsyncLocal. The
 * Increment methods each bump one field atomically, Snapshot copies the tallies into a Counts
 * value for logging, and Dispose puts the outer counter back. The outer scope's fields never
 * include calls counted on an inner scope's instance.
 */
using System;
using System.Threading;

namespace MBXU.Search
{
    /// <summary>
    /// Counts the MusicBee API calls made inside a scope on this logical call path, so a search
    /// can report how many library calls it cost. Scopes nest; an inner scope counts on its own.
    /// </summary>
    public sealed class MbCallCounter : IDisposable
    {
        /// <summary>
        /// AsyncLocal carries the current scope into awaited continuations and into tasks started
        /// after it was set. A value set inside an async callee does not flow back to its caller.
        /// </summary>
        private static readonly AsyncLocal<MbCallCounter> _current = new AsyncLocal<MbCallCounter>();
        private readonly MbCallCounter _outer;
        private int _queryFiles, _queryLookupTable, _queryLookupTableRaw, _getTag, _getTags, _getProperty, _getBasicInfo, _playlistApi;

        public static MbCallCounter Current => _current.Value;

        private MbCallCounter(MbCallCounter outer) { _outer = outer; }

        public static MbCallCounter BeginScope()
        {
            // The new scope remembers the scope it replaces so that Dispose can restore it. At top
            // level that outer scope is null.
            var scope = new MbCallCounter(_current.Value);
            _current.Value = scope;
            return scope;
        }

        public void IncrementQueryFiles() => Interlocked.Increment(ref _queryFiles);
        public void IncrementQueryLookupTable() => Interlocked.Increment(ref _queryLookupTable);
        public void IncrementQueryLookupTableRaw() => Interlocked.Increment(ref _queryLookupTableRaw);
        public void IncrementGetTag() => Interlocked.Increment(ref _getTag);
        public void IncrementGetTags() => Interlocked.Increment(ref _getTags);
        public void IncrementGetProperty() => Interlocked.Increment(ref _getProperty);
        public void IncrementGetBasicInfo() => Interlocked.Increment(ref _getBasicInfo);
        public void IncrementPlaylistApi() => Interlocked.Increment(ref _playlistApi);

        public Counts Snapshot() => new Counts
        {
            QueryFiles = _queryFiles, QueryLookupTable = _queryLookupTable, QueryLookupTableRaw = _queryLookupTableRaw,
            GetTag = _getTag, GetTags = _getTags, GetProperty = _getProperty, GetBasicInfo = _getBasicInfo, PlaylistApi = _playlistApi,
        };

        public void Dispose()
        {
            // Restores the outer scope only while this scope is still the current one on this
            // flow. Disposing a scope that is no longer current changes nothing.
            if (_current.Value == this) _current.Value = _outer;
        }

        public struct Counts
        {
            public int QueryFiles, QueryLookupTable, QueryLookupTableRaw, GetTag, GetTags, GetProperty, GetBasicInfo, PlaylistApi;
            public int Total => QueryFiles + QueryLookupTable + QueryLookupTableRaw + GetTag + GetTags + GetProperty + GetBasicInfo + PlaylistApi;

            /// <summary>
            /// For example, QueryFiles 2 and GetTag 3 with every other field zero give "mbCalls=5
            /// (qf=2 qlt=0 qltRaw=0 tag=3 tags=0 prop=0 info=0 pl=0)".
            /// </summary>
            public string ToLogLine() =>
                $"mbCalls={Total} (qf={QueryFiles} qlt={QueryLookupTable} qltRaw={QueryLookupTableRaw} tag={GetTag} tags={GetTags} prop={GetProperty} info={GetBasicInfo} pl={PlaylistApi})";
        }
    }
}

/*
 * Keeps the most recent per-search timing samples in a fixed-size circular array shared across the
 * process and reduces them to percentile statistics. Record writes at _head under _lock and
 * overwrites the oldest slot once the array is full. Snapshot copies the occupied slots out,
 * oldest first, under the same lock. ComputeSummary works from a single snapshot and splits it by
 * Endpoint into combined, library and federated figures through ComputeStats and Percentile. Reset
 * empties the slots but leaves the running total untouched.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

namespace MBXU.Search;

/// <summary>
/// Process-wide ring buffer of per-request perf samples, used to report
/// p50/p95/p99 across a run rather than only the most recent request.
///
/// Capacity is 256. The counter is monotonically increasing
/// (<see cref="TotalRecorded"/>) so the caller can tell when older samples
/// have rolled off.
///
/// Thread-safety: writes and reads go through an explicit lock.
/// </summary>
public static class SearchPerfRing
{
    private static readonly object _lock = new();
    private static Sample[] _ring = new Sample[DefaultCapacity];
    private const int DefaultCapacity = 256;
    private static int _head;        // index of next slot to write
    private static int _count;       // number of populated slots (≤ _ring.Length)
    /// <summary>
    /// Counts every accepted Record call; it is never reduced, not even by Reset, so it can exceed
    /// Capacity.
    /// </summary>
    private static long _totalRecorded;

    /// <summary>
    /// Read with Interlocked outside the lock because the increment in Record also happens outside
    /// it.
    /// </summary>
    public static long TotalRecorded => Interlocked.Read(ref _totalRecorded);
    public static int Capacity => _ring.Length;
    public static int Count
    {
        get { lock (_lock) return _count; }
    }

    public static void Record(Sample sample)
    {
        // Null samples are dropped and do not advance the total.
        if (sample == null) return;
        lock (_lock)
        {
            _ring[_head] = sample;
            // Wraps to slot 0 after the last slot; once _count reaches the length, each write
            // replaces the oldest sample.
            _head = (_head + 1) % _ring.Length;
            if (_count < _ring.Length) _count++;
        }
        Interlocked.Increment(ref _totalRecorded);
    }

    /// <summary>Snapshot in chronological order (oldest first).</summary>
    public static Sample[] Snapshot()
    {
        lock (_lock)
        {
            if (_count == 0) return Array.Empty<Sample>();
            var ordered = new Sample[_count];
            // oldest sample is at (_head - _count) mod N
            int start = (_head - _count + _ring.Length) % _ring.Length;
            for (int i = 0; i < _count; i++)
            {
                ordered[i] = _ring[(start + i) % _ring.Length];
            }
            return ordered;
        }
    }

    /// <summary>One sample captured per completed search request.</summary>
    public sealed class Sample
    {
        public DateTime TimestampUtc { get; set; }
        public string Endpoint { get; set; } = "";   // "library-search" | "search-federated"
        public string Query { get; set; } = "";
        public int QueryLength { get; set; }
        public string Mode { get; set; } = "";
        public double TotalMs { get; set; }
        public int ResultCount { get; set; }
        public int CandidateCount { get; set; }
        public int Limit { get; set; }

        public double MbMs { get; set; }
        public double CueMs { get; set; }
        public double AlbumMergeMs { get; set; }
        public double PostFilterMs { get; set; }
        public double SortMs { get; set; }
        public double PageMs { get; set; }

        public int MbCalls { get; set; }
        public int QueryFiles { get; set; }
        public int QueryLookupTable { get; set; }
        public int QueryLookupTableRaw { get; set; }
        public int GetTag { get; set; }
        public int GetTags { get; set; }
        public int GetProperty { get; set; }
        public int GetBasicInfo { get; set; }
        public int PlaylistApi { get; set; }
    }

    public sealed class Summary
    {
        public int Count { get; set; }
        public long TotalRecorded { get; set; }
        public int Capacity { get; set; }

        public EndpointStats Combined { get; set; } = new();
        public EndpointStats Library { get; set; } = new();
        public EndpointStats Federated { get; set; } = new();
    }

    public sealed class EndpointStats
    {
        public int Count { get; set; }
        public double P50Ms { get; set; }
        public double P90Ms { get; set; }
        public double P95Ms { get; set; }
        public double P99Ms { get; set; }
        public double MaxMs { get; set; }
        public double MeanMs { get; set; }

        public double P50Candidates { get; set; }
        public double P95Candidates { get; set; }
        public double MaxCandidates { get; set; }

        public double P50MbCalls { get; set; }
        public double P95MbCalls { get; set; }
        public double MaxMbCalls { get; set; }
    }

    /// <summary>
    /// Nearest-rank percentile over an ascending list: with 10 values, 95 gives rank 9.5, ceiling
    /// 10, index 9, and 50 gives index 4. An empty list yields 0, and pct at or beyond 0 or 100
    /// returns the first or last value.
    /// </summary>
    public static double Percentile(IReadOnlyList<double> sorted, double pct)
    {
        if (sorted == null || sorted.Count == 0) return 0;
        if (pct <= 0) return sorted[0];
        if (pct >= 100) return sorted[sorted.Count - 1];
        double rank = pct / 100.0 * sorted.Count;
        int idx = (int)Math.Ceiling(rank) - 1;
        if (idx < 0) idx = 0;
        if (idx >= sorted.Count) idx = sorted.Count - 1;
        return sorted[idx];
    }

    public static Summary ComputeSummary()
    {
        // All three breakdowns are computed from this one set of samples; samples whose Endpoint
        // matches neither string appear only in Combined.
        var snap = Snapshot();
        return new Summary
        {
            Count = snap.Length,
            TotalRecorded = TotalRecorded,
            Capacity = Capacity,
            Combined = ComputeStats(snap),
            Library = ComputeStats(snap.Where(s => s.Endpoint == "library-search").ToArray()),
            Federated = ComputeStats(snap.Where(s => s.Endpoint == "search-federated").ToArray()),
        };
    }

    private static EndpointStats ComputeStats(Sample[] snap)
    {
        // An empty set yields a zero-filled result, which also guards the last-element reads
        // below.
        if (snap == null || snap.Length == 0) return new EndpointStats { Count = 0 };

        var totals = snap.Select(s => s.TotalMs).OrderBy(v => v).ToList();
        // Samples with no candidates are left out of the candidate figures, so those figures
        // reflect only requests that reported some.
        var cands = snap.Where(s => s.CandidateCount > 0).Select(s => (double)s.CandidateCount).OrderBy(v => v).ToList();
        var mbs = snap.Select(s => (double)s.MbCalls).OrderBy(v => v).ToList();

        return new EndpointStats
        {
            Count = snap.Length,
            P50Ms = Percentile(totals, 50),
            P90Ms = Percentile(totals, 90),
            P95Ms = Percentile(totals, 95),
            P99Ms = Percentile(totals, 99),
            MaxMs = totals[totals.Count - 1],
            MeanMs = totals.Average(),
            P50Candidates = cands.Count > 0 ? Percentile(cands, 50) : 0,
            P95Candidates = cands.Count > 0 ? Percentile(cands, 95) : 0,
            MaxCandidates = cands.Count > 0 ? cands[cands.Count - 1] : 0,
            P50MbCalls = Percentile(mbs, 50),
            P95MbCalls = Percentile(mbs, 95),
            MaxMbCalls = mbs[mbs.Count - 1],
        };
    }

    /// <summary>Clears the ring.</summary>
    public static void Reset()
    {
        lock (_lock)
        {
            // Clearing the slots drops references to old samples; _totalRecorded is not touched,
            // so TotalRecorded keeps counting across resets.
            Array.Clear(_ring, 0, _ring.Length);
            _head = 0;
            _count = 0;
        }
    }
}

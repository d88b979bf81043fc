/*
 * Splits a queue's file list into runs of consecutive identical entries, picked either by overlap
 * with a page window or by containing a selected index, and decides whether a run needs a cue
 * lookup. QueuedCueSeeks keeps, per file, an ordered list of pending start offsets in
 * milliseconds. Keys are separator-normalized and compared case-insensitively, and one lock guards
 * them. Offsets are added by Register, taken front-first by Consume and cut back by Trim against
 * the queue's remaining entries.
 */
using System;
using System.Collections.Generic;
using PRIVIVIK;

namespace ZalreRio.REST
{
    public static class QueueCueRuns
    {
        /// <summary>
        /// Start is the index of the run's first line, Length its count of consecutive equal lines,
        /// and Url the shared entry.
        /// </summary>
        public struct Run
        {
            public int Start;
            public int Length;
            public string Url;
        }

        // Detect every maximal run of one file that overlaps the page
        // [pageStart, pageEnd).
        public static IEnumerable<Run> Detect(
            string[] files, int pageStart, int pageEnd)
        {
            // A null or empty list yields no runs at all, whatever the page.
            if (files == null || files.Length == 0) yield break;
            int i = 0;
            while (i < files.Length)
            {
                var url = files[i];
                int j = i + 1;
                while (j < files.Length && files[j] == url) j++;
                int start = i, end = j;
                // Half-open overlap test: with files [a,a,b,c,c,c], page [2,3) gives only b, since
                // a ends at 2 and c starts at 3; page [1,4) gives all three runs.
                if (end > pageStart && start < pageEnd)
                    yield return new Run { Start = start, Length = end - start, Url = url };
                i = j;
            }
        }

        // Detect every maximal run of one file that holds at least one
        // selected index; each such run is reported once.
        public static IEnumerable<Run> Detect(
            string[] files, ISet<int> selectedIndices)
        {
            if (files == null || files.Length == 0
                || selectedIndices == null || selectedIndices.Count == 0)
                yield break;
            int i = 0;
            while (i < files.Length)
            {
                var url = files[i];
                int j = i + 1;
                while (j < files.Length && files[j] == url) j++;
                for (int k = i; k < j; k++)
                {
                    if (!selectedIndices.Contains(k)) continue;
                    // The break stops after the first selected index, so a run with several
                    // selected lines is yielded once; indices outside the list never match.
                    yield return new Run { Start = i, Length = j - i, Url = url };
                    break;
                }
                i = j;
            }
        }

        // A run needs a cue lookup when it repeats a file, or when it is the
        // current line with a known position.
        public static bool NeedsCueLookup(
            int runLength, int runStart, int currentIndex, int currentPosition)
        {
            // Any repeated file needs a lookup, even off the current line.
            if (runLength > 1) return true;
            // A single line qualifies only as the current one with a position of zero or more; a
            // negative position counts as unknown.
            return runStart == currentIndex && currentPosition >= 0;
        }
    }

    public sealed class QueuedCueSeeks
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by normalized path and compared case-insensitively, unlike the case-sensitive run
        /// detection above.
        /// </summary>
        private readonly Dictionary<string, List<int>> _byFile =
            new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

        public bool HasAny { get { lock (_lock) return _byFile.Count > 0; } }

        public void Register(string url, int startMs, bool playsNext)
        {
            if (string.IsNullOrEmpty(url)) return;
            var key = PathHelper.NormalizeSeparators(url);
            lock (_lock)
            {
                List<int> q;
                if (!_byFile.TryGetValue(key, out q)) _byFile[key] = q = new List<int>();
                // playsNext puts the offset first so the next Consume returns it; negative offsets
                // are clamped to 0.
                if (playsNext) q.Insert(0, Math.Max(0, startMs));
                else q.Add(Math.Max(0, startMs));
            }
        }

        // Consumes one occurrence of the url's registrations.
        public int Consume(string url)
        {
            if (string.IsNullOrEmpty(url)) return -1;
            var key = PathHelper.NormalizeSeparators(url);
            lock (_lock)
            {
                List<int> q;
                // -1 means nothing pending; removing emptied keys keeps HasAny accurate.
                if (!_byFile.TryGetValue(key, out q) || q.Count == 0) return -1;
                int v = q[0];
                q.RemoveAt(0);
                if (q.Count == 0) _byFile.Remove(key);
                return v;
            }
        }

        public int CountFor(string url)
        {
            if (string.IsNullOrEmpty(url)) return 0;
            var key = PathHelper.NormalizeSeparators(url);
            lock (_lock) { List<int> q; return _byFile.TryGetValue(key, out q) ? q.Count : 0; }
        }

        // Once the queue passes a line its registration can never fire. Each
        // file keeps at most as many registrations as it has occurrences from
        // the current index on.
        public void Trim(IList<string> files, int currentIndex)
        {
            lock (_lock)
            {
                if (_byFile.Count == 0) return;
                // Counts only files that have registrations, from currentIndex on; a negative
                // index is treated as 0, and a null list leaves every count at zero so all
                // registrations are dropped.
                var live = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                if (files != null)
                    for (int i = Math.Max(0, currentIndex); i < files.Count; i++)
                    {
                        if (string.IsNullOrEmpty(files[i])) continue;
                        var k = PathHelper.NormalizeSeparators(files[i]);
                        if (!_byFile.ContainsKey(k)) continue;
                        int c; live.TryGetValue(k, out c); live[k] = c + 1;
                    }
                var empties = new List<string>();
                foreach (var kv in _byFile)
                {
                    int keep; live.TryGetValue(kv.Key, out keep);
                    var q = kv.Value;
                    // Keeps the front of each list: x holding [1000, 5000, 9000] with two
                    // remaining occurrences keeps [1000, 5000].
                    if (q.Count > keep) q.RemoveRange(keep, q.Count - keep);
                    if (q.Count == 0) empties.Add(kv.Key);
                }
                foreach (var k in empties) _byFile.Remove(k);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalreRio.Core.Search
{
    /// <summary>
    /// QoL-7: post-projection pass that fills in highlight character-ranges
    /// for every search result. Server-side highlighting beats client-side regex — same answer,
    /// no per-client divergence, and lets us cap to a predictable shape.
    ///
    /// Two modes:
    /// <list type="number">
    ///   <item>
    ///     <description>
    ///       <b>Marker path:</b> the field values already carry <see cref="SohMarker"/> characters
    ///       around matched segments. <see cref="StripMarkers"/> walks the value, peels apart the
    ///       markers, and returns the clean value plus highlight ranges.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       <b>Scan path:</b> raw field values with no markers.
    ///       <see cref="Project"/> re-scans the value against the query tokens (case-insensitive)
    ///       and emits ranges directly.
    ///     </description>
    ///   </item>
    /// </list>
    ///
    /// Both paths cap at <see cref="DefaultMaxRangesPerField"/> ranges per field by default —
    /// emitting dozens of ranges per result adds wire cost without helping the client render.
    /// </summary>
    public static class HighlightProjector
    {
        /// <summary>Default per-field cap on emitted highlight ranges.</summary>
        public const int DefaultMaxRangesPerField = 5;

        /// <summary>
        /// Highlight marker (<c>U+0001</c>). Two markers bracket a matched segment; the projector
        /// peels them apart into ranges. Kept as a named constant so callers building marker-aware
        /// values don't have to re-spell the literal.
        /// </summary>
        public const char SohMarker = '\u0001';

        /// <summary>
        /// Scan-path projector: walks <paramref name="text"/> looking for case-insensitive
        /// substring matches of any token in <paramref name="query"/>, returns merged ranges in
        /// character-offset order, capped at <paramref name="maxRanges"/>.
        ///
        /// Returns an empty array when either input is null/empty or no token matches.
        /// Clients treat empty as "render value as-is".
        /// </summary>
        public static int[][] Project(string text, string query, int maxRanges = DefaultMaxRangesPerField)
        {
            // A maxRanges of zero or below yields no ranges rather than an uncapped list.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query) || maxRanges <= 0)
                return Array.Empty<int[]>();

            // Tokenise the query on whitespace. A quoted phrase containing a space tokenises as
            // multiple tokens; we accept the extra ranges over the complexity of a phrase-aware
            // projector here.
            string[] tokens = query.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A query of only spaces or tabs leaves no tokens.
            if (tokens.Length == 0) return Array.Empty<int[]>();

            var ranges = new List<int[]>();
            foreach (string tok in tokens)
            {
                if (string.IsNullOrEmpty(tok)) continue;
                // Restarting after the end of each hit finds non-overlapping occurrences of one
                // token: "aa" in "aaaa" gives [0,2] and [2,4], not [1,3]. Overlaps between
                // different tokens are resolved in MergeAndCap.
                int searchFrom = 0;
                while (searchFrom < text.Length)
                {
                    int hit = text.IndexOf(tok, searchFrom, StringComparison.OrdinalIgnoreCase);
                    if (hit < 0) break;
                    ranges.Add(new[] { hit, hit + tok.Length });
                    searchFrom = hit + tok.Length;
                    // Tokens are scanned in query order. Once earlier tokens fill the 2×cap
                    // budget, later tokens add nothing, even if their hits come earlier in the
                    // text.
                    if (ranges.Count >= maxRanges * 2) break; // 2x cap before merge so the final cap still fills
                }
                if (ranges.Count >= maxRanges * 2) break;
            }
            if (ranges.Count == 0) return Array.Empty<int[]>();

            return MergeAndCap(ranges, maxRanges);
        }

        /// <summary>
        /// Marker-path projector: peels <see cref="SohMarker"/> characters off
        /// <paramref name="marked"/> and returns the clean value plus highlight ranges.
        /// Markers come in pairs around a matched segment; a stray trailing marker
        /// is dropped silently.
        ///
        /// Offsets in the returned ranges are computed against the CLEAN value, not
        /// the marked one — because that's the shape clients render against.
        /// </summary>
        public static (string clean, int[][] ranges) StripMarkers(string marked, int maxRanges = DefaultMaxRangesPerField)
        {
            if (string.IsNullOrEmpty(marked)) return (marked ?? "", Array.Empty<int[]>());
            if (marked.IndexOf(SohMarker) < 0) return (marked, Array.Empty<int[]>());

            var clean = new StringBuilder(marked.Length);
            var ranges = new List<int[]>();
            int? openAt = null;
            // Offsets count only characters appended to clean, so markers never shift positions.
            // For example, "a␁bc␁d" gives clean "abcd" with range [1,3]; ranges are end-exclusive.
            for (int i = 0; i < marked.Length; i++)
            {
                char c = marked[i];
                if (c == SohMarker)
                {
                    if (openAt == null) openAt = clean.Length;
                    else
                    {
                        // close a range
                        int start = openAt.Value, end = clean.Length;
                        // Two adjacent markers produce no range. Once the cap is reached, further
                        // pairs are still stripped but no longer recorded. An unclosed final
                        // marker is dropped with nothing emitted.
                        if (end > start && ranges.Count < maxRanges) ranges.Add(new[] { start, end });
                        openAt = null;
                    }
                    continue;
                }
                clean.Append(c);
            }
            return (clean.ToString(), ranges.Count == 0 ? Array.Empty<int[]>() : ranges.ToArray());
        }

        /// <summary>Run <see cref="Project"/> across multiple fields at once. Returns a
        /// field-keyed map the JSON encoder can drop into an "_highlights" element.
        /// Returns an empty dict when no field has any match — caller should treat that
        /// as "no highlight metadata available for this row" and omit the metadata key.</summary>
        public static Dictionary<string, int[][]> ProjectFields(IReadOnlyDictionary<string, string> fields, string query, int maxRangesPerField = DefaultMaxRangesPerField)
        {
            // Field keys are case-insensitive. A field with no hits is omitted rather than mapped
            // to an empty array.
            var result = new Dictionary<string, int[][]>(StringComparer.OrdinalIgnoreCase);
            if (fields == null || string.IsNullOrEmpty(query)) return result;
            foreach (var kv in fields)
            {
                if (string.IsNullOrEmpty(kv.Value)) continue;
                int[][] r = Project(kv.Value, query, maxRangesPerField);
                if (r.Length > 0) result[kv.Key] = r;
            }
            return result;
        }

        /// <summary>
        /// Sort ranges by start offset and merge overlaps, then cap. Merging keeps the wire
        /// shape clean — two overlapping matched segments render as one bold span on the client,
        /// not two — and the cap bounds the worst-case payload size.
        /// </summary>
        private static int[][] MergeAndCap(List<int[]> ranges, int cap)
        {
            // Sorting by start, then end, lets one linear pass merge. Ranges that merely touch
            // also merge: [0,2] and [2,4] become [0,4].
            ranges.Sort((a, b) => a[0] != b[0] ? a[0].CompareTo(b[0]) : a[1].CompareTo(b[1]));
            var merged = new List<int[]>(ranges.Count);
            foreach (var r in ranges)
            {
                if (merged.Count > 0 && r[0] <= merged[merged.Count - 1][1])
                {
                    // Overlap — extend the previous range's end if needed.
                    if (r[1] > merged[merged.Count - 1][1]) merged[merged.Count - 1][1] = r[1];
                    continue;
                }
                merged.Add(r);
                // The cap counts merged spans, so up to cap distinct ranges are returned. Raw
                // ranges after that point aren't examined.
                if (merged.Count >= cap) break;
            }
            return merged.ToArray();
        }
    }
}

/*
 * Narrows a list of track rows, each a string-keyed dictionary, by evaluating a parsed search
 * expression locally. Apply takes the candidate rows and filter nodes, returns early when there
 * are no nodes or too many candidates, and otherwise keeps each row that PassesAll accepts.
 * PassesOne walks the node tree carrying a negation flag. Leaf qualifiers and terms are resolved
 * by MatchesQualifier and MatchesTerm, which read row fields through GetString and ask an
 * IPostFilterContext for per-URL data such as mood, vibe scores, lyrics, loved state and play
 * state. PostFilterMood holds a shared, replaceable static lookup from a URL to a mood channel.
 */
namespace ZalreRio.Core.SearchDsl
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Optional, opt-in narrowing step that applies <b>local</b> qualifiers — filters
    /// evaluated over raw track rows on the client: <c>mood:</c>, <c>vibe:</c>, <c>arousal:</c>,
    /// <c>valence:</c>, <c>lyric:</c>, <c>loved:</c>, <c>played:never</c>, <c>playlist:</c>,
    /// <c>type:</c>, <c>key:</c> and the text fields.
    ///
    /// Design notes:
    /// - When the candidate count exceeds <c>maxCandidates</c> (if positive), nothing is filtered
    ///   and the result is flagged as capped.
    /// - Never mutates the candidate rows; a new list is returned with the kept rows.
    /// - Qualifiers not handled here pass every track.
    /// </summary>
    public sealed class PostFilter
    {
        /// <summary>
        /// Summary returned by Apply; CandidatesIn is the count of the input list, after a null
        /// list has been replaced by an empty one.
        /// </summary>
        public sealed class Result
        {
            public List<Dictionary<string, object>> Tracks { get; set; }
            public IReadOnlyList<string> AppliedPostFilters { get; set; }
            public bool Capped { get; set; }
            public int CandidatesIn { get; set; }
            public int CandidatesOut { get; set; }
        }

        public Result Apply(
            List<Dictionary<string, object>> candidates,
            IReadOnlyList<SearchDslNode> postFilterNodes,
            IPostFilterContext context,
            int maxCandidates)
        {
            // A null candidate list is treated as empty, so callers still get a result with counts
            // instead of an exception.
            if (candidates is null)
            {
                candidates = new List<Dictionary<string, object>>();
            }

            IReadOnlyList<string> appliedNames = CapabilityMatrix.AppliedPostFilters(postFilterNodes);
            // With no filter nodes the input list itself is returned, so CandidatesIn and
            // CandidatesOut are equal.
            if (postFilterNodes is null || postFilterNodes.Count == 0)
            {
                return new Result
                {
                    Tracks = candidates,
                    AppliedPostFilters = appliedNames,
                    Capped = false,
                    CandidatesIn = candidates.Count,
                    CandidatesOut = candidates.Count,
                };
            }

            // A non-positive maxCandidates disables the cap. Example: maxCandidates 500 with 501
            // candidates returns the unfiltered list with Capped true and CandidatesOut 0, so
            // callers must check Capped before reading CandidatesOut as a match count.
            if (maxCandidates > 0 && candidates.Count > maxCandidates)
            {
                return new Result
                {
                    Tracks = candidates,
                    AppliedPostFilters = appliedNames,
                    Capped = true,
                    CandidatesIn = candidates.Count,
                    CandidatesOut = 0,
                };
            }

            // Kept rows stay in input order, and the list is sized for the case where every row
            // passes.
            List<Dictionary<string, object>> kept = new(candidates.Count);
            foreach (Dictionary<string, object> track in candidates)
            {
                if (PassesAll(track, postFilterNodes, context))
                {
                    kept.Add(track);
                }
            }

            return new Result
            {
                Tracks = kept,
                AppliedPostFilters = appliedNames,
                Capped = false,
                CandidatesIn = candidates.Count,
                CandidatesOut = kept.Count,
            };
        }

        /// <summary>
        /// Top-level nodes combine by implicit AND, and the first failing node ends evaluation for
        /// that row.
        /// </summary>
        private static bool PassesAll(Dictionary<string, object> track, IReadOnlyList<SearchDslNode> nodes, IPostFilterContext ctx)
        {
            foreach (SearchDslNode node in nodes)
            {
                if (!PassesOne(track, node, ctx, negated: false))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Negation is pushed down to the leaves rather than applied to a whole subtree's result,
        /// so each node is evaluated with a flag saying whether to invert its outcome.
        /// </summary>
        private static bool PassesOne(Dictionary<string, object> track, SearchDslNode node, IPostFilterContext ctx, bool negated)
        {
            switch (node)
            {
                case NotNode n:
                    // Each NotNode toggles the flag, so a NotNode wrapping another NotNode
                    // evaluates like the bare inner node.
                    return PassesOne(track, n.Inner, ctx, !negated);
                case QualifierNode q:
                    bool q0 = MatchesQualifier(track, q, ctx);
                    return negated ? !q0 : q0;
                case TermNode t:
                    bool t0 = MatchesTerm(track, t.Text);
                    return negated ? !t0 : t0;
                case AndNode and:
                    // De Morgan: NOT (A AND B) ⇒ NOT A OR NOT B; NOT (A OR B) ⇒ NOT A AND NOT B.
                    if (!negated)
                    {
                        foreach (SearchDslNode child in and.Children)
                        {
                            if (!PassesOne(track, child, ctx, false))
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                    // Negated AND: the first child whose negation holds is enough, and the NOT
                    // fails only if every child passes.
                    foreach (SearchDslNode child in and.Children)
                    {
                        if (PassesOne(track, child, ctx, true))
                        {
                            return true;
                        }
                    }
                    return false;
                case OrNode or:
                    if (!negated)
                    {
                        return PassesOne(track, or.Left, ctx, false) ||
                               PassesOne(track, or.Right, ctx, false);
                    }
                    // Negated OR needs both negations to hold, and the right side is evaluated
                    // only when the left negation holds.
                    if (PassesOne(track, or.Left, ctx, true))
                    {
                        return PassesOne(track, or.Right, ctx, true);
                    }
                    return false;
                // Any other node type returns true whatever the negation flag.
                default:
                    return true;
            }
        }

        private static bool MatchesQualifier(Dictionary<string, object> track, QualifierNode q, IPostFilterContext ctx)
        {
            // The row's url field keys every context lookup; a missing url arrives as an empty
            // string, not null.
            string? url = GetString(track, "url");
            // Keys are lowercased, so MOOD:calm and mood:calm take the same branch.
            string? key = q.Key.ToLowerInvariant();

            switch (key)
            {
                case "mood":
                    return ctx is not null && ctx.MatchesMood(url, MbXmlTranslator.GetTermText(q.Value));
                case "vibe":
                    return ctx is null ? false : MatchesVibe(ctx.GetVibe(url), q);
                case "arousal":
                    return ctx is null ? false : MatchesVibe(ctx.GetArousal(url), q);
                case "valence":
                    return ctx is null ? false : MatchesVibe(ctx.GetValence(url), q);
                case "lyric":
                    // Lyric matching requires a context that sets AllowLyricSearch; otherwise
                    // every row fails this qualifier.
                    return ctx is null || !ctx.AllowLyricSearch ? false : ctx.LyricsContain(url, MbXmlTranslator.GetTermText(q.Value));
                case "loved":
                    if (ctx is null)
                    {
                        return false;
                    }
                    // A missing or unrecognized value defaults to true, so loved:maybe keeps only
                    // loved tracks, while loved:no keeps unloved ones.
                    bool want = ParseBool(MbXmlTranslator.GetTermText(q.Value), true);
                    return ctx.IsLoved(url) == want;
                // Only the value never filters. Any other played: value passes every row, and
                // never without a context fails every row.
                case "played":
                    return string.Equals(MbXmlTranslator.GetTermText(q.Value), "never", StringComparison.OrdinalIgnoreCase)
                        ? ctx is not null && ctx.IsPlayedNever(url)
                        : true;
                case "playlist":
                    return ctx is null ? false : ctx.MatchesPlaylist(url, MbXmlTranslator.GetTermText(q.Value));
                case "type":
                    return MatchesType(url, MbXmlTranslator.GetTermText(q.Value));
                case "key":
                    // Match against the track's Camelot key; tracks without one don't match.
                    string? camelot = PostFilterKey.Camelot(url);
                    if (!string.IsNullOrEmpty(camelot))
                    {
                        // The query value is trimmed and compared case-insensitively, so key: 8a
                        // matches a track whose Camelot key is 8A.
                        return string.Equals(camelot, MbXmlTranslator.GetTermText(q.Value)?.Trim(), StringComparison.OrdinalIgnoreCase);
                    }
                    return false;
                case "album":
                case "title":
                case "genre":
                case "artist":
                case "albumartist":
                    // key is already lowercase here, and MatchesTextField relies on that to
                    // recognize albumartist.
                    return MatchesTextField(track, key, MbXmlTranslator.GetTermText(q.Value));
                default:
                    return true;
            }
        }

        /// <summary>
        /// <c>title</c>, <c>artist</c>, <c>album</c>, <c>genre</c> match when the value appears as a
        /// case-insensitive substring of the candidate field (unquoted <c>title:rock</c> matches
        /// titles like <c>Rockit</c>).
        ///
        /// If tracks lack the expected key, the track passes.
        /// </summary>
        private static bool MatchesTextField(Dictionary<string, object> track, string key, string? needle)
        {
            // An empty value imposes no constraint, so the row passes.
            if (string.IsNullOrEmpty(needle))
            {
                return true;
            }
            // The query key albumartist reads the row field albumArtist; when a row lacks that
            // field but has artist, artist is searched instead.
            string? field = key == "albumartist" ? "albumArtist" : key;
            if (track is null || !track.ContainsKey(field))
            {
                if (field == "albumArtist" && track.ContainsKey("artist"))
                {
                    field = "artist";
                }
                else
                {
                    return true;
                }
            }
            string? hay = GetString(track, field);
            return ContainsCi(hay, needle);
        }

        /// <summary>
        /// <c>type:</c> matches when the URL's file extension equals the value (a leading dot is ignored).
        /// </summary>
        private static bool MatchesType(string? url, string? value)
        {
            // Example: url music/song.FLAC with value .flac trims to flac, takes the text after
            // the last dot, FLAC, and matches case-insensitively. A URL with no dot, or one ending
            // in a dot, never matches.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(value))
            {
                return false;
            }
            string needle = value!.Trim().TrimStart('.');
            if (needle.Length == 0)
            {
                return false;
            }
            int dot = url!.LastIndexOf('.');
            if (dot < 0 || dot == url.Length - 1)
            {
                return false;
            }
            string ext = url.Substring(dot + 1);
            return string.Equals(ext, needle, StringComparison.OrdinalIgnoreCase);
        }

        private static bool MatchesVibe(double vibe, QualifierNode q)
        {
            // A NaN score from the context means the track has no value, so it fails every vibe,
            // arousal and valence test.
            if (double.IsNaN(vibe))
            {
                return false;
            }

            // Range bounds are inclusive, so vibe 0.8 passes 0.5..0.8. An unparsable bound becomes
            // NaN, and any comparison with NaN is false, so the row fails.
            if (q.Value is RangeNode range)
            {
                double low = ParseDouble(MbXmlTranslator.GetTermText(range.Low));
                double high = ParseDouble(MbXmlTranslator.GetTermText(range.High));
                return vibe >= low && vibe <= high;
            }

            double threshold = ParseDouble(MbXmlTranslator.GetTermText(q.Value));
            switch (q.Op)
            {
                case ComparisonOp.Gt: return vibe > threshold;
                case ComparisonOp.Gte: return vibe >= threshold;
                case ComparisonOp.Lt: return vibe < threshold;
                case ComparisonOp.Lte: return vibe <= threshold;
                // Without an operator the qualifier means equality within 1e-06, so vibe:0.7
                // matches a score of 0.7000005 but not one of 0.701.
                default: return Math.Abs(vibe - threshold) < 1e-06;
            }
        }

        /// <summary>
        /// A bare term matches when it is a case-insensitive substring of title, artist, album or
        /// genre. Unlike the text qualifiers, an empty term fails.
        /// </summary>
        private static bool MatchesTerm(Dictionary<string, object> track, string? needle)
        {
            if (string.IsNullOrEmpty(needle))
            {
                return false;
            }
            string? title = GetString(track, "title");
            string? artist = GetString(track, "artist");
            string? album = GetString(track, "album");
            string? genre = GetString(track, "genre");
            return ContainsCi(title, needle) || ContainsCi(artist, needle) || ContainsCi(album, needle) || ContainsCi(genre, needle);
        }

        private static bool ContainsCi(string? haystack, string? needle)
        {
            // An empty haystack never matches, so a row missing all four fields fails every bare
            // term.
            if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(needle))
            {
                return false;
            }
            return haystack!.IndexOf(needle!, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string? GetString(Dictionary<string, object> track, string key)
        {
            // Missing keys and null values both yield an empty string; any other value is
            // converted with ToString.
            if (track is null || !track.TryGetValue(key, out object? v))
            {
                return string.Empty;
            }
            return v?.ToString() ?? string.Empty;
        }

        private static double ParseDouble(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return double.NaN;
            }
            // Parsing uses the invariant culture, so 0.5 is read the same way under any machine
            // locale, and a failed parse yields NaN rather than an exception.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;
        }

        private static bool ParseBool(string? text, bool defaultValue)
        {
            if (string.IsNullOrEmpty(text))
            {
                return defaultValue;
            }
            // Only the listed spellings are recognized, and they are compared after lowercasing,
            // so YES counts as true.
            switch (text!.ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "1": return true;
                case "false":
                case "no":
                case "0": return false;
                default: return defaultValue;
            }
        }
    }

    /// <summary>
    /// Optional lookup from a track URL to its mood channel, used to match <c>mood:</c> values.
    /// </summary>
    public static class PostFilterMood
    {
        /// <summary>
        /// Shared static state: assigning Lookup changes the behavior of ChannelOf and the
        /// two-argument Matches for every caller.
        /// </summary>
        public static System.Func<string?, string?>? Lookup;

        /// <summary>
        /// Returns null when no lookup has been assigned.
        /// </summary>
        public static string? ChannelOf(string? url)
        {
            return Lookup?.Invoke(url);
        }

        public static bool Matches(string? trackUrl, string? moodChannel)
        {
            return Matches(trackUrl, moodChannel, Lookup);
        }

        public static bool Matches(string? trackUrl, string? moodChannel, System.Func<string?, string?>? lookup)
        {
            // Any missing input counts as no match rather than an error.
            if (lookup is null || string.IsNullOrEmpty(trackUrl) || string.IsNullOrEmpty(moodChannel))
            {
                return false;
            }
            // Exceptions thrown by the lookup are caught and reported as no match, and an empty
            // channel never matches.
            try
            {
                string? channel = lookup(trackUrl);
                return !string.IsNullOrEmpty(channel) &&
                       string.Equals(channel, moodChannel, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}

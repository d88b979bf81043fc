/*
 * Lists the 22 search qualifiers in the order the parser's 'known qualifiers' hint shows them, and
 * indexes them by name, ignoring case, for TryGet. Each entry carries a value type, two flags and
 * a description. The twelve keys MusicBee can match itself also carry the field name that
 * MbXmlTranslator writes. The parser checks each value against the entry's type, and against the
 * value list of the Bool and Enum entries.
 */
namespace ZalreRio.Core.SearchDsl
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The qualifiers of the search DSL: what each accepts and the MusicBee field it maps to.
    /// Keys without an <see cref="QualifierEntry.MbField"/> are evaluated by <see cref="PostFilter"/>.
    /// </summary>
    public static class QualifierVocabulary
    {
        /// <summary>
        /// The two flags after the type are true together on every Int, Float and Date entry and
        /// false together on every other entry. Only source and loved list allowed values, which
        /// the parser matches ignoring case. The ten entries without mbField produce no MusicBee
        /// condition in MbXmlTranslator.
        /// </summary>
        public static readonly IReadOnlyList<QualifierEntry> All = new[]
        {
            new QualifierEntry("artist", QualifierType.String, false, false, "MusicBee Artist contains the value", mbField: "Artist"),
            new QualifierEntry("albumartist", QualifierType.String, false, false, "MusicBee AlbumArtist contains the value", mbField: "AlbumArtist"),
            new QualifierEntry("album", QualifierType.String, false, false, "MusicBee Album contains the value", mbField: "Album"),
            new QualifierEntry("title", QualifierType.String, false, false, "MusicBee Title contains the value", mbField: "Title"),
            new QualifierEntry("genre", QualifierType.String, false, false, "MusicBee Genre contains the value", mbField: "Genre"),
            new QualifierEntry("composer", QualifierType.String, false, false, "MusicBee Composer contains the value", mbField: "Composer"),
            new QualifierEntry("comment", QualifierType.String, false, false, "MusicBee Comment contains the value", mbField: "Comment"),
            new QualifierEntry("year", QualifierType.Int, true, true, "MusicBee Year", mbField: "Year"),
            new QualifierEntry("rating", QualifierType.Float, true, true, "MusicBee Rating (0-5)", mbField: "Rating"),
            new QualifierEntry("plays", QualifierType.Int, true, true, "MusicBee play count", mbField: "PlayCount"),
            new QualifierEntry("added", QualifierType.Date, true, true, "MusicBee date added", mbField: "DateAdded"),
            new QualifierEntry("played", QualifierType.Date, true, true, "MusicBee last played; played:never is filtered locally", mbField: "LastPlayed"),
            new QualifierEntry("source", QualifierType.Enum, false, false, "MusicBee source type of the query", new[] { "library", "inbox" }),
            new QualifierEntry("loved", QualifierType.Bool, false, false, "filtered locally", new[] { "true", "false" }),
            new QualifierEntry("type", QualifierType.String, false, false, "file extension, filtered locally"),
            new QualifierEntry("key", QualifierType.String, false, false, "Camelot key, filtered locally"),
            new QualifierEntry("mood", QualifierType.String, false, false, "mood channel, filtered locally"),
            new QualifierEntry("vibe", QualifierType.Float, true, true, "filtered locally"),
            new QualifierEntry("arousal", QualifierType.Float, true, true, "filtered locally"),
            new QualifierEntry("valence", QualifierType.Float, true, true, "filtered locally"),
            new QualifierEntry("lyric", QualifierType.String, false, false, "lyrics contain the value, filtered locally"),
            new QualifierEntry("playlist", QualifierType.String, false, false, "member of the named playlist, filtered locally"),
        };

        /// <summary>
        /// Declared after All because static initializers run in text order. Moved above it, Index
        /// would read All while All is still null.
        /// </summary>
        private static readonly Dictionary<string, QualifierEntry> ByName = Index();

        private static Dictionary<string, QualifierEntry> Index()
        {
            // Artist:x and ARTIST:x both find the artist entry. Callers then take entry.Name as
            // the canonical spelling.
            var d = new Dictionary<string, QualifierEntry>(StringComparer.OrdinalIgnoreCase);
            // On a repeated name the later entry would replace the earlier one; the list has no
            // repeats.
            foreach (var e in All) d[e.Name] = e;
            return d;
        }

        public static bool TryGet(string key, out QualifierEntry entry)
        {
            entry = null;
            // A null key returns false before the lookup, which would reject it. On any miss,
            // entry stays null.
            return key != null && ByName.TryGetValue(key, out entry);
        }
    }
}

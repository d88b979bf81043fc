namespace ZalreRio.Core
{
    /// <summary>Strings the Features tab shows, kept as pure functions so a
    /// harness can check every label the user can see.</summary>
    public static class FeaturesTabText
    {
        // ---- track and key lines ---------------------------------------------

        /// <summary>Artist – title (or the file name when there is no title),
        /// joined to the Camelot key with " · ".</summary>
        public static string HoverLine(string artist, string title, string fileName, string camelot)
        {
            // No title means the file name is used even when an artist is set. A title without an
            // artist stands alone. ("A", "B", _, "8A") gives "A – B · 8A".
            var name = string.IsNullOrEmpty(title) ? fileName : string.IsNullOrEmpty(artist) ? title : artist + " – " + title;
            // Without a key the name alone is shown, and a null name becomes an empty string.
            if (string.IsNullOrEmpty(camelot)) return name ?? "";
            // An empty name with a key shows the key alone, with no separator.
            return string.IsNullOrEmpty(name) ? camelot : name + " · " + camelot;
        }

        /// <summary>"Playing: &lt;Camelot&gt;", or a note that no key data is
        /// available yet.</summary>
        public static string MixNow(string camelot)
        {
            return "Playing: " + (string.IsNullOrEmpty(camelot) ? "no key data yet" : camelot);
        }

        // ---- anchor state ----------------------------------------------------

        public const string AnchorNotScanned = "Not scanned yet - position not saved";
        public const string AnchorNothingPlaying = "Nothing playing - position not saved";
        /// <summary>
        /// The reason is appended verbatim after the colon.
        /// </summary>
        public static string AnchorNotSaved(string reason) => "Position not saved: " + reason;
    }
}

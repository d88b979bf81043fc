/*
 * Holds string constants that name library fields, such as title, artist, rating, play count and
 * date added, for code that passes a field name as a string. Each constant's value is spelled
 * exactly like its identifier, so TrackTitle holds "TrackTitle" and SkipCount holds "SkipCount".
 */
namespace MBXU.Search
{
    public static class LibraryFields
    {
        /// <summary>
        /// These are const, so every value is copied into calling code at compile time; changing
        /// one means rebuilding any assembly that reads it.
        /// </summary>
        public const string TrackTitle = "TrackTitle";
        public const string Artist = "Artist";
        public const string Album = "Album";
        public const string AlbumArtist = "AlbumArtist";
        public const string Genre = "Genre";
        public const string Year = "Year";
        public const string TrackNo = "TrackNo";
        public const string DiscNo = "DiscNo";
        public const string Composer = "Composer";
        public const string Comment = "Comment";
        public const string Rating = "Rating";
        public const string RatingLove = "RatingLove";
        public const string SortAlbumArtist = "SortAlbumArtist";
        public const string Kind = "Kind";
        public const string DateAdded = "DateAdded";
        public const string Duration = "Duration";
        public const string LastPlayed = "LastPlayed";
        public const string PlayCount = "PlayCount";
        public const string SkipCount = "SkipCount";
    }
}

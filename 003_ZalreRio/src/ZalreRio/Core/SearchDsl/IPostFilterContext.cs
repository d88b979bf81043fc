/*
 * Per-track checks that a search post-filter can ask for by track URL: mood, playlist and lyric
 * matches, numeric vibe, arousal and valence, loved and never-played flags, and a switch for lyric
 * search.
 */
namespace ZalreRio.Core.SearchDsl
{
    public interface IPostFilterContext
    {
        bool MatchesMood(string trackUrl, string moodChannel);
        double GetVibe(string trackUrl);
        double GetArousal(string trackUrl);
        double GetValence(string trackUrl);
        bool LyricsContain(string trackUrl, string needle);
        bool IsLoved(string trackUrl);
        bool IsPlayedNever(string trackUrl);
        bool MatchesPlaylist(string trackUrl, string playlistName);
        bool AllowLyricSearch { get; }
    }

}

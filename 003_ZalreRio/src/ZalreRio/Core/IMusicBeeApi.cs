/*
 * Lists the player operations the hub calls, named by area prefix (Player_, NowPlaying_,
 * NowPlayingList_, Library_, Playlist_, Podcasts_, Sync_, Setting_, MB_) and typed with the Core
 * enums, so hub code never touches the host's own types. Most calls report success as a bool and
 * hand data back through out parameters or arrays the caller supplies. Some areas work in two
 * steps: a query call that returns only a flag, then reads of the results it leaves behind.
 */
using System;

namespace ZalreRio.Core
{
    /// <summary>
    /// MusicBee's API as the hub calls it, in Core types. MusicBeePlugin.MusicBeeApiAdapter implements it over the
    /// host's API struct; queue and playback mutations go through NativeQueueWriteGate there.
    /// </summary>
    public interface IMusicBeeApi
    {
        bool Player_PlayPause();
        bool Player_Stop();
        bool Player_StopAfterCurrent();
        bool Player_PlayNextTrack();
        int Player_GetPosition();
        bool Player_SetPosition(int position);
        float Player_GetVolume();
        bool Player_SetVolume(float volume);
        bool Player_GetMute();
        bool Player_SetMute(bool mute);
        PlayState Player_GetPlayState();
        bool Player_GetStopAfterCurrentEnabled();
        bool Player_UpdatePlayStatistics(string url, PlayStatisticType countType, bool disableScrobble);
        /// <summary>
        /// Device names and the active device both come back through out parameters, and the bool
        /// is the only signal of whether the read worked.
        /// </summary>
        bool Player_GetOutputDevices(out string[] deviceNames, out string activeDeviceName);
        string NowPlaying_GetFileUrl();
        int NowPlaying_GetDuration();
        string NowPlaying_GetFileTag(MetaDataType field);
        string NowPlaying_GetFileProperty(FilePropertyType type);
        string NowPlaying_GetArtwork();
        string NowPlaying_GetArtworkUrl();
        string NowPlaying_GetDownloadedArtwork();
        string NowPlaying_GetDownloadedArtworkUrl();
        string NowPlaying_GetLyrics();
        string NowPlaying_GetDownloadedLyrics();
        string NowPlaying_GetArtistPicture(int fadingPercent);
        string NowPlaying_GetArtistPictureThumb();
        bool NowPlaying_GetArtistPictureUrls(bool localOnly, out string[] urls);
        bool NowPlaying_IsSoundtrack();
        bool NowPlaying_GetSoundtrackPictureUrls(bool localOnly, out string[] urls);
        /// <summary>
        /// The caller allocates fftData and the call fills it in place, returning an int rather
        /// than a new array, so the array's length bounds how much can come back.
        /// </summary>
        int NowPlaying_GetSpectrumData(float[] fftData);
        bool NowPlaying_GetSoundGraph(float[] graphData);
        /// <summary>
        /// graphData and peakData are both caller-supplied buffers filled in place, like the
        /// spectrum and peak calls around them.
        /// </summary>
        bool NowPlaying_GetSoundGraphEx(float[] graphData, float[] peakData);
        bool NowPlaying_GetPeak(float[] peak, bool rms);
        int NowPlayingList_GetCurrentIndex();
        /// <summary>
        /// Works from an offset rather than an absolute position and returns an index in the same
        /// list that the index-taking calls below use.
        /// </summary>
        int NowPlayingList_GetNextIndex(int offset);
        bool NowPlayingList_IsAnyPriorTracks();
        bool NowPlayingList_IsAnyFollowingTracks();
        string NowPlayingList_GetListFileUrl(int index);
        string NowPlayingList_GetFileTag(int index, MetaDataType field);
        string NowPlayingList_GetFileProperty(int index, FilePropertyType type);
        bool NowPlayingList_Clear();
        bool NowPlayingList_PlayNow(string fileUrl);
        bool NowPlayingList_QueueNext(string fileUrl);
        bool NowPlayingList_QueueLast(string fileUrl);
        bool NowPlayingList_QueueFilesNext(string[] fileUrls);
        bool NowPlayingList_QueueFilesLast(string[] fileUrls);
        bool NowPlayingList_RemoveAt(int index);
        /// <summary>
        /// Moves several source indices to a single target index in one call.
        /// </summary>
        bool NowPlayingList_MoveFiles(int[] fromIndices, int toIndex);
        bool NowPlayingList_PlayLibraryShuffled();
        bool NowPlayingList_QueryFilesEx(string query, out string[] files);
        string Library_GetFileProperty(string fileUrl, FilePropertyType type);
        string Library_GetFileTag(string fileUrl, MetaDataType field);
        bool Library_GetFileTags(string fileUrl, MetaDataType[] fields, out string[] results);
        bool Library_SetFileTag(string fileUrl, MetaDataType field, string value);
        bool Library_CommitTagsToFile(string fileUrl);
        /// <summary>
        /// Delivers the picture location, URL and image bytes through three out parameters, and the
        /// bool is the only success flag.
        /// </summary>
        bool Library_GetArtworkEx(string fileUrl, int index, bool retrievePictureData, out PictureLocations pictureLocations, out string pictureUrl, out byte[] imageData);
        bool Library_QueryFilesEx(string query, out string[] files);
        /// <summary>
        /// Returns only a flag; the table it builds can be read only key by key through
        /// Library_QueryGetLookupTableValue, so that call depends on this one running first.
        /// </summary>
        bool Library_QueryLookupTable(string keyTags, string valueTags, string query);
        string Library_QueryGetLookupTableValue(string key);
        /// <summary>
        /// Likewise yields no names itself; Playlist_QueryGetNextPlaylist is the only way to read
        /// what it found, one string per call.
        /// </summary>
        bool Playlist_QueryPlaylists();
        string Playlist_QueryGetNextPlaylist();
        string Playlist_GetName(string playlistUrl);
        string Pending_GetFileUrl();
        string Pending_GetFileProperty(FilePropertyType type);
        string Pending_GetFileTag(MetaDataType field);
        bool Podcasts_QuerySubscriptions(string query, out string[] ids);
        bool Podcasts_GetSubscription(string id, out string[] subscription);
        bool Podcasts_GetSubscriptionArtwork(string id, int index, out byte[] imageData);
        bool Podcasts_GetSubscriptionEpisodes(string id, out string[] urls);
        bool Podcasts_GetSubscriptionEpisode(string id, int index, out string[] episode);
        /// <summary>
        /// Start and end calls pair up by filename for both copies and deletions, and the end call
        /// carries the outcome and the error text.
        /// </summary>
        string Sync_FileStart(string filename);
        void Sync_FileEnd(string filename, bool success, string errorMessage);
        string Sync_FileDeleteStart(string filename);
        void Sync_FileDeleteEnd(string filename, bool success, string errorMessage);
        string Setting_GetPersistentStoragePath();
        string Setting_GetSkin();
        int Setting_GetSkinElementColour(SkinElement element, ElementState state, ElementComponent component);
        bool Setting_IsWindowBordersSkinned();
        string Setting_GetFieldName(MetaDataType field);
        DataType Setting_GetDataType(MetaDataType field);
        string Setting_GetLastFmUserId();
        string Setting_GetWebProxy();
        /// <summary>
        /// The value arrives as object, so the caller must know which type each SettingId yields
        /// and cast it.
        /// </summary>
        bool Setting_GetValue(SettingId settingId, out object value);
        string Setting_GetFileConvertCommandLine(FileCodec codec, EncodeQuality encodeQuality);
        IntPtr MB_GetWindowHandle();
        void MB_RefreshPanels();
        void MB_SetBackgroundTaskMessage(string message);
    }
}

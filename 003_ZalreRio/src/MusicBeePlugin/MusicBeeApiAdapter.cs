/*
 * Adapts the MusicBee host API to the core library's IMusicBeeApi interface, so core code can call
 * the player without touching Plugin types. Most members pass their arguments straight to the
 * matching delegate on _api and cast enums between the core types and the Plugin types. These
 * casts keep the underlying number, so each pair of enums must agree value for value. Calls that
 * change playback or the now-playing list go through QueueWrite, which runs them inside
 * NativeQueueWriteGate and logs to the shared "NativeQueue" logger. A few delegates may be missing
 * on older hosts, and those members throw NotSupportedException before calling anything.
 */
using System;
using ZalreRio.Core;

namespace MusicBeePlugin
{
    public class MusicBeeApiAdapter : IMusicBeeApi
    {
        /// <summary>
        /// This logger is static, so every adapter instance writes to the same "NativeQueue"
        /// logger. It is used only by the log callback that QueueWrite hands to the gate, at Debug
        /// level.
        /// </summary>
        private static readonly Logger _queueLog = HubLogger.GetLogger("NativeQueue");
        /// <summary>
        /// Holds the host's API table. It is assigned once in the constructor, and every member
        /// reads its delegates.
        /// </summary>
        private readonly Plugin.MusicBeeApiInterface _api;

        /// <summary>
        /// Run a MusicBee API mutation serialized through NativeQueueWriteGate.
        /// Used for the calls that change playback or the now-playing queue
        /// (Play/Pause/Stop/Skip, shuffle, repeat, queue edits, etc.).
        /// Other calls go to _api directly.
        /// </summary>
        private T QueueWrite<T>(Func<T> mutation, [System.Runtime.CompilerServices.CallerMemberName] string operation = null)
        {
            // CallerMemberName fills operation with the calling member's name. For example,
            // Player_Stop calling QueueWrite passes "Player_Stop", so gate log lines name the
            // public method and not this helper. The mutation's return value comes back through
            // Run unchanged, and this adapter does not inspect it.
            return NativeQueueWriteGate.Run(
                operation: operation,
                mutation: mutation,
                log: line => _queueLog.Debug(line));
        }

        /// <summary>
        /// Takes the host's API table as given, with no check. Any member called on a table whose
        /// delegates are unset fails when it invokes the delegate.
        /// </summary>
        public MusicBeeApiAdapter(Plugin.MusicBeeApiInterface api)
        {
            // From here on the adapter's behavior depends entirely on this table.
            _api = api;
        }

        // Player Control
        public bool Player_PlayPause() => QueueWrite(() => _api.Player_PlayPause());
        /// <summary>
        /// Stop changes playback, so it goes through the gate like PlayPause and the track and
        /// album skips below.
        /// </summary>
        public bool Player_Stop() => QueueWrite(() => _api.Player_Stop());
        /// <summary>
        /// Stop-after-current is a direct call to _api and does not go through the gate.
        /// </summary>
        public bool Player_StopAfterCurrent() => _api.Player_StopAfterCurrent();
        /// <summary>
        /// Next and previous track, next and previous album, and the AutoDJ start and end calls all
        /// use QueueWrite. Each one is logged under its own member name.
        /// </summary>
        public bool Player_PlayNextTrack() => QueueWrite(() => _api.Player_PlayNextTrack());
        public bool Player_PlayPreviousTrack() => QueueWrite(() => _api.Player_PlayPreviousTrack());
        public bool Player_PlayNextAlbum() => QueueWrite(() => _api.Player_PlayNextAlbum());
        public bool Player_PlayPreviousAlbum() => QueueWrite(() => _api.Player_PlayPreviousAlbum());
        public bool Player_StartAutoDj() => QueueWrite(() => _api.Player_StartAutoDj());
        public bool Player_EndAutoDj() => QueueWrite(() => _api.Player_EndAutoDj());
        /// <summary>
        /// Reads of position, volume, mute and shuffle are plain pass-throughs.
        /// </summary>
        public int Player_GetPosition() => _api.Player_GetPosition();
        /// <summary>
        /// Seeking and volume changes are direct calls and do not go through the gate.
        /// </summary>
        public bool Player_SetPosition(int position) => _api.Player_SetPosition(position);
        public float Player_GetVolume() => _api.Player_GetVolume();
        public bool Player_SetVolume(float volume) => _api.Player_SetVolume(volume);
        public bool Player_GetMute() => _api.Player_GetMute();
        public bool Player_SetMute(bool mute) => _api.Player_SetMute(mute);
        public bool Player_GetShuffle() => _api.Player_GetShuffle();
        /// <summary>
        /// Setting shuffle goes through the gate, while reading shuffle on the line above does not.
        /// </summary>
        public bool Player_SetShuffle(bool shuffle) => QueueWrite(() => _api.Player_SetShuffle(shuffle));
        /// <summary>
        /// The host returns its own RepeatMode, and the cast keeps the numeric value.
        /// Player_SetRepeat casts back the same way.
        /// </summary>
        public RepeatMode Player_GetRepeat() => (RepeatMode)_api.Player_GetRepeat();
        /// <summary>
        /// The host's repeat setter also runs through QueueWrite, with T inferred as bool.
        /// </summary>
        public bool Player_SetRepeat(RepeatMode mode) => QueueWrite(() => _api.Player_SetRepeat((Plugin.RepeatMode)mode));
        public PlayState Player_GetPlayState() => (PlayState)_api.Player_GetPlayState();
        public bool Player_GetStopAfterCurrentEnabled() => _api.Player_GetStopAfterCurrentEnabled();
        public bool Player_GetAutoDjEnabled() => _api.Player_GetAutoDjEnabled();
        public bool Player_GetEqualiserEnabled() => _api.Player_GetEqualiserEnabled();
        /// <summary>
        /// The equaliser, DSP, crossfade, replay gain and scrobble setters are direct calls, not
        /// gated writes.
        /// </summary>
        public bool Player_SetEqualiserEnabled(bool enabled) => _api.Player_SetEqualiserEnabled(enabled);
        public bool Player_GetDspEnabled() => _api.Player_GetDspEnabled();
        public bool Player_SetDspEnabled(bool enabled) => _api.Player_SetDspEnabled(enabled);
        public bool Player_GetCrossfade() => _api.Player_GetCrossfade();
        public bool Player_SetCrossfade(bool enabled) => _api.Player_SetCrossfade(enabled);
        public ReplayGainMode Player_GetReplayGainMode() => (ReplayGainMode)_api.Player_GetReplayGainMode();
        public bool Player_SetReplayGainMode(ReplayGainMode mode) => _api.Player_SetReplayGainMode((Plugin.ReplayGainMode)mode);
        public bool Player_GetScrobbleEnabled() => _api.Player_GetScrobbleEnabled();
        public bool Player_SetScrobbleEnabled(bool enabled) => _api.Player_SetScrobbleEnabled(enabled);
        /// <summary>
        /// Here QueueWrite's generic T is inferred as int, so the count that the host returns
        /// passes back through the gate unchanged.
        /// </summary>
        public int Player_QueueRandomTracks(int count) => QueueWrite(() => _api.Player_QueueRandomTracks(count));
        public bool Player_GetShowTimeRemaining() => _api.Player_GetShowTimeRemaining();
        public bool Player_GetShowRatingTrack() => _api.Player_GetShowRatingTrack();
        public bool Player_GetShowRatingLove() => _api.Player_GetShowRatingLove();
        public bool Player_ShowEqualiser() => _api.Player_ShowEqualiser();
        /// <summary>
        /// PlayButtonType is cast both ways by number, like the other enums.
        /// </summary>
        public bool Player_GetButtonEnabled(PlayButtonType button) => _api.Player_GetButtonEnabled((Plugin.PlayButtonType)button);
        /// <summary>
        /// Both out values come straight from the host; the adapter does not copy or filter them.
        /// </summary>
        public bool Player_GetOutputDevices(out string[] deviceNames, out string activeDeviceName) =>
            _api.Player_GetOutputDevices(out deviceNames, out activeDeviceName);
        public bool Player_SetOutputDevice(string deviceName) => _api.Player_SetOutputDevice(deviceName);
        /// <summary>
        /// The stream handle and the play-statistics update are direct calls. Each converts its
        /// enum argument by cast.
        /// </summary>
        public int Player_OpenStreamHandle(string url, bool useMusicBeeSettings, bool enableDsp, ReplayGainMode gainType) =>
            _api.Player_OpenStreamHandle(url, useMusicBeeSettings, enableDsp, (Plugin.ReplayGainMode)gainType);
        public bool Player_UpdatePlayStatistics(string url, PlayStatisticType countType, bool disableScrobble) =>
            _api.Player_UpdatePlayStatistics(url, (Plugin.PlayStatisticType)countType, disableScrobble);

        // Now Playing
        public string NowPlaying_GetFileUrl() => _api.NowPlaying_GetFileUrl();
        /// <summary>
        /// The duration is the host's value, with no unit conversion done here.
        /// </summary>
        public int NowPlaying_GetDuration() => _api.NowPlaying_GetDuration();
        public string NowPlaying_GetFileTag(MetaDataType field) => _api.NowPlaying_GetFileTag((Plugin.MetaDataType)field);
        public bool NowPlaying_GetFileTags(MetaDataType[] fields, out string[] results)
        {
            // Builds a Plugin-typed copy of the requested fields, one element per field and in the
            // same order, because the host needs its own enum array type. For example, a core
            // array holding the values {2, 5} becomes a Plugin array holding {2, 5}, and results
            // comes back in that order. A null fields throws at fields.Length before the host is
            // called. An empty array still reaches the host as an empty array.
            var apiFields = new Plugin.MetaDataType[fields.Length];
            for (int i = 0; i < fields.Length; i++)
                apiFields[i] = (Plugin.MetaDataType)fields[i];
            // results is filled by the host and returned as is.
            return _api.NowPlaying_GetFileTags(apiFields, out results);
        }
        public string NowPlaying_GetFileProperty(FilePropertyType type) => _api.NowPlaying_GetFileProperty((Plugin.FilePropertyType)type);
        
        /// <summary>
        /// The artwork, lyrics and artist-picture getters are direct string pass-throughs.
        /// </summary>
        public string NowPlaying_GetArtwork() => _api.NowPlaying_GetArtwork();
        public string NowPlaying_GetArtworkUrl() => _api.NowPlaying_GetArtworkUrl();
        public string NowPlaying_GetDownloadedArtwork() => _api.NowPlaying_GetDownloadedArtwork();
        public string NowPlaying_GetDownloadedArtworkUrl() => _api.NowPlaying_GetDownloadedArtworkUrl();
        
        public string NowPlaying_GetLyrics() => _api.NowPlaying_GetLyrics();
        public string NowPlaying_GetDownloadedLyrics() => _api.NowPlaying_GetDownloadedLyrics();
        
        public string NowPlaying_GetArtistPicture(int fadingPercent) => _api.NowPlaying_GetArtistPicture(fadingPercent);
        public string NowPlaying_GetArtistPictureThumb() => _api.NowPlaying_GetArtistPictureThumb();
        /// <summary>
        /// urls comes from the host without changes.
        /// </summary>
        public bool NowPlaying_GetArtistPictureUrls(bool localOnly, out string[] urls) =>
            _api.NowPlaying_GetArtistPictureUrls(localOnly, out urls);
        
        public bool NowPlaying_IsSoundtrack() => _api.NowPlaying_IsSoundtrack();
        public bool NowPlaying_GetSoundtrackPictureUrls(bool localOnly, out string[] urls) =>
            _api.NowPlaying_GetSoundtrackPictureUrls(localOnly, out urls);
        
        /// <summary>
        /// The caller allocates fftData and the host fills it. The int returned is the host's
        /// value.
        /// </summary>
        public int NowPlaying_GetSpectrumData(float[] fftData) => _api.NowPlaying_GetSpectrumData(fftData);
        public bool NowPlaying_GetSoundGraph(float[] graphData) => _api.NowPlaying_GetSoundGraph(graphData);
        /// <summary>
        /// The caller supplies both arrays, and the host writes into them.
        /// </summary>
        public bool NowPlaying_GetSoundGraphEx(float[] graphData, float[] peakData) => _api.NowPlaying_GetSoundGraphEx(graphData, peakData);
        public bool NowPlaying_GetPeak(float[] peak, bool rms)
        {
            // This delegate can be unset when the host is older, so it is checked before use.
            // Without this check, invoking the null delegate would throw NullReferenceException.
            // With it, the caller gets NotSupportedException, and the message names the host
            // revision required.
            if (_api.NowPlaying_GetPeak == null)
                throw new NotSupportedException("NowPlaying_GetPeak requires MusicBee 3.6+ (API rev 58+)");
            // Runs only once the delegate is known to be present.
            return _api.NowPlaying_GetPeak(peak, rms);
        }

        // Now Playing List
        public int NowPlayingList_GetCurrentIndex() => _api.NowPlayingList_GetCurrentIndex();
        /// <summary>
        /// Index reads and the prior/following track checks are direct, ungated reads of the
        /// now-playing list.
        /// </summary>
        public int NowPlayingList_GetNextIndex(int offset) => _api.NowPlayingList_GetNextIndex(offset);
        public bool NowPlayingList_IsAnyPriorTracks() => _api.NowPlayingList_IsAnyPriorTracks();
        public bool NowPlayingList_IsAnyFollowingTracks() => _api.NowPlayingList_IsAnyFollowingTracks();
        public string NowPlayingList_GetListFileUrl(int index) => _api.NowPlayingList_GetListFileUrl(index);
        /// <summary>
        /// Tag and property reads for a list index cast their enum argument and call the host
        /// directly.
        /// </summary>
        public string NowPlayingList_GetFileTag(int index, MetaDataType field) => _api.NowPlayingList_GetFileTag(index, (Plugin.MetaDataType)field);
        public bool NowPlayingList_GetFileTags(int index, MetaDataType[] fields, out string[] results)
        {
            // Uses the same element-by-element copy as NowPlaying_GetFileTags, with index passed
            // through unchanged. A null fields throws before the host call.
            var apiFields = new Plugin.MetaDataType[fields.Length];
            for (int i = 0; i < fields.Length; i++)
                apiFields[i] = (Plugin.MetaDataType)fields[i];
            return _api.NowPlayingList_GetFileTags(index, apiFields, out results);
        }
        public string NowPlayingList_GetFileProperty(int index, FilePropertyType type) => _api.NowPlayingList_GetFileProperty(index, (Plugin.FilePropertyType)type);
        /// <summary>
        /// Every now-playing list mutation from here to PlayLibraryShuffled goes through
        /// QueueWrite: clear, play now, queue next or last, queue several files, remove, move and
        /// play library shuffled.
        /// </summary>
        public bool NowPlayingList_Clear() => QueueWrite(() => _api.NowPlayingList_Clear());
        public bool NowPlayingList_PlayNow(string fileUrl) => QueueWrite(() => _api.NowPlayingList_PlayNow(fileUrl));
        public bool NowPlayingList_QueueNext(string fileUrl) => QueueWrite(() => _api.NowPlayingList_QueueNext(fileUrl));
        public bool NowPlayingList_QueueLast(string fileUrl) => QueueWrite(() => _api.NowPlayingList_QueueLast(fileUrl));
        /// <summary>
        /// The fileUrls array is captured by the lambda and handed to the host as the same
        /// reference.
        /// </summary>
        public bool NowPlayingList_QueueFilesNext(string[] fileUrls) => QueueWrite(() => _api.NowPlayingList_QueueFilesNext(fileUrls));
        public bool NowPlayingList_QueueFilesLast(string[] fileUrls) => QueueWrite(() => _api.NowPlayingList_QueueFilesLast(fileUrls));
        public bool NowPlayingList_RemoveAt(int index) => QueueWrite(() => _api.NowPlayingList_RemoveAt(index));
        /// <summary>
        /// fromIndices and toIndex are passed to the host as given, with no range checks here.
        /// </summary>
        public bool NowPlayingList_MoveFiles(int[] fromIndices, int toIndex) => QueueWrite(() => _api.NowPlayingList_MoveFiles(fromIndices, toIndex));
        public bool NowPlayingList_PlayLibraryShuffled() => QueueWrite(() => _api.NowPlayingList_PlayLibraryShuffled());
        /// <summary>
        /// The query calls only read, so they bypass the gate. QueryFiles and QueryGetNextFile rely
        /// on the host keeping query state between calls.
        /// </summary>
        public bool NowPlayingList_QueryFiles(string query) => _api.NowPlayingList_QueryFiles(query);
        public string NowPlayingList_QueryGetNextFile() => _api.NowPlayingList_QueryGetNextFile();
        public bool NowPlayingList_QueryFilesEx(string query, out string[] files) => _api.NowPlayingList_QueryFilesEx(query, out files);

        // Library
        public string Library_GetFileProperty(string fileUrl, FilePropertyType type) => _api.Library_GetFileProperty(fileUrl, (Plugin.FilePropertyType)type);
        /// <summary>
        /// Library tag and property reads are direct calls with enum casts.
        /// </summary>
        public string Library_GetFileTag(string fileUrl, MetaDataType field) => _api.Library_GetFileTag(fileUrl, (Plugin.MetaDataType)field);
        public bool Library_GetFileTags(string fileUrl, MetaDataType[] fields, out string[] results)
        {
            // Uses the same per-element MetaDataType conversion as the two other GetFileTags
            // members. fileUrl is passed through unchanged.
            var apiFields = new Plugin.MetaDataType[fields.Length];
            for (int i = 0; i < fields.Length; i++)
                apiFields[i] = (Plugin.MetaDataType)fields[i];
            return _api.Library_GetFileTags(fileUrl, apiFields, out results);
        }
        /// <summary>
        /// Library tag writes and commits are direct calls and do not go through the gate.
        /// </summary>
        public bool Library_SetFileTag(string fileUrl, MetaDataType field, string value) =>
            _api.Library_SetFileTag(fileUrl, (Plugin.MetaDataType)field, value);
        public bool Library_CommitTagsToFile(string fileUrl) => _api.Library_CommitTagsToFile(fileUrl);
        
        /// <summary>
        /// LyricsType is cast by number before the call.
        /// </summary>
        public string Library_GetLyrics(string fileUrl, LyricsType type) => _api.Library_GetLyrics(fileUrl, (Plugin.LyricsType)type);
        public string Library_GetArtworkUrl(string fileUrl, int index) => _api.Library_GetArtworkUrl(fileUrl, index);
        public bool Library_GetArtworkEx(string fileUrl, int index, bool retrievePictureData, out PictureLocations pictureLocations, out string pictureUrl, out byte[] imageData)
        {
            // The picture location comes out as a Plugin enum into a local variable. It is then
            // cast to the core PictureLocations; pictureUrl and imageData pass straight out.
            var r = _api.Library_GetArtworkEx(fileUrl, index, retrievePictureData, out var pl, out pictureUrl, out imageData);
            pictureLocations = (PictureLocations)pl;
            return r;
        }
        /// <summary>
        /// imageData is passed to the host as given.
        /// </summary>
        public bool Library_SetArtworkEx(string fileUrl, int index, byte[] imageData) =>
            _api.Library_SetArtworkEx(fileUrl, index, imageData);

        /// <summary>
        /// Artist-picture lookups are plain pass-throughs; fadingColor is an int handed on
        /// unchanged.
        /// </summary>
        public string Library_GetArtistPicture(string artistName, int fadingPercent, int fadingColor) => _api.Library_GetArtistPicture(artistName, fadingPercent, fadingColor);
        public string Library_GetArtistPictureThumb(string artistName) => _api.Library_GetArtistPictureThumb(artistName);
        public bool Library_GetArtistPictureUrls(string artistName, bool localOnly, out string[] urls) =>
            _api.Library_GetArtistPictureUrls(artistName, localOnly, out urls);
        
        /// <summary>
        /// Library_QueryFiles and Library_QueryGetNextFile rely on query state kept by the host
        /// between calls. The Ex form returns all matches at once in files.
        /// </summary>
        public bool Library_QueryFiles(string query) => _api.Library_QueryFiles(query);
        public string Library_QueryGetNextFile() => _api.Library_QueryGetNextFile();
        public bool Library_QueryFilesEx(string query, out string[] files) => _api.Library_QueryFilesEx(query, out files);
        public string Library_QuerySimilarArtists(string artistName, double minimumSimilarity) => _api.Library_QuerySimilarArtists(artistName, minimumSimilarity);
        
        /// <summary>
        /// Library_QueryLookupTable builds the table, and Library_QueryGetLookupTableValue reads
        /// from the table built by the last call.
        /// </summary>
        public bool Library_QueryLookupTable(string keyTags, string valueTags, string query) =>
            _api.Library_QueryLookupTable(keyTags, valueTags, query);
        public string Library_QueryGetLookupTableValue(string key) => _api.Library_QueryGetLookupTableValue(key);
        
        /// <summary>
        /// LibraryCategory and DeviceIdType are cast by number in these calls.
        /// </summary>
        public string Library_AddFileToLibrary(string fileUrl, LibraryCategory category) =>
            _api.Library_AddFileToLibrary(fileUrl, (Plugin.LibraryCategory)category);
        public string Library_GetDevicePersistentId(string fileUrl, DeviceIdType idType) =>
            _api.Library_GetDevicePersistentId(fileUrl, (Plugin.DeviceIdType)idType);
        public bool Library_SetDevicePersistentId(string fileUrl, DeviceIdType idType, string value) =>
            _api.Library_SetDevicePersistentId(fileUrl, (Plugin.DeviceIdType)idType, value);
        public bool Library_FindDevicePersistentId(DeviceIdType idType, string[] ids, out string[] values) =>
            _api.Library_FindDevicePersistentId((Plugin.DeviceIdType)idType, ids, out values);
        /// <summary>
        /// The categories cast keeps the numeric value, including any combined value, and the three
        /// out arrays come from the host untouched.
        /// </summary>
        public bool Library_GetSyncDelta(string[] cachedFiles, DateTime updatedSince, LibraryCategory categories, out string[] newFiles, out string[] updatedFiles, out string[] deletedFiles) =>
            _api.Library_GetSyncDelta(cachedFiles, updatedSince, (Plugin.LibraryCategory)categories, out newFiles, out updatedFiles, out deletedFiles);
        
        /// <summary>
        /// Guarded the same way as NowPlaying_GetPeak: an unset delegate gives
        /// NotSupportedException instead of a null invocation.
        /// </summary>
        public string Library_GetNoArtworkUrl(int pictureType)
        {
            if (_api.Library_GetNoArtworkUrl == null)
                throw new NotSupportedException("Library_GetNoArtworkUrl requires MusicBee 3.5+ (API rev 57+)");
            // pictureType is passed to the host as a raw int, with no enum conversion.
            return _api.Library_GetNoArtworkUrl(pictureType);
        }

        // Playlists
        public bool Playlist_QueryPlaylists() => _api.Playlist_QueryPlaylists();
        /// <summary>
        /// Playlist enumeration relies on the host's query state: call Playlist_QueryPlaylists
        /// first, then this one.
        /// </summary>
        public string Playlist_QueryGetNextPlaylist() => _api.Playlist_QueryGetNextPlaylist();
        public string Playlist_GetName(string playlistUrl) => _api.Playlist_GetName(playlistUrl);
        /// <summary>
        /// The host's playlist format is cast to the core PlaylistFormat by number.
        /// </summary>
        public PlaylistFormat Playlist_GetType(string playlistUrl) => (PlaylistFormat)_api.Playlist_GetType(playlistUrl);
        public bool Playlist_IsInList(string playlistUrl, string filename) => _api.Playlist_IsInList(playlistUrl, filename);
        public bool Playlist_QueryFiles(string playlistUrl) => _api.Playlist_QueryFiles(playlistUrl);
        /// <summary>
        /// Like the library queries, this reads the next file from state set by
        /// Playlist_QueryFiles.
        /// </summary>
        public string Playlist_QueryGetNextFile() => _api.Playlist_QueryGetNextFile();
        public bool Playlist_QueryFilesEx(string playlistUrl, out string[] files) => _api.Playlist_QueryFilesEx(playlistUrl, out files);
        public string Playlist_CreatePlaylist(string folderName, string playlistName, string[] filenames) => _api.Playlist_CreatePlaylist(folderName, playlistName, filenames);
        public bool Playlist_DeletePlaylist(string playlistUrl) => _api.Playlist_DeletePlaylist(playlistUrl);
        /// <summary>
        /// Playlist content edits (set, append, remove, move) are direct calls and do not go
        /// through the gate.
        /// </summary>
        public bool Playlist_SetFiles(string playlistUrl, string[] filenames) => _api.Playlist_SetFiles(playlistUrl, filenames);
        public bool Playlist_AppendFiles(string playlistUrl, string[] filenames) => _api.Playlist_AppendFiles(playlistUrl, filenames);
        public bool Playlist_RemoveAt(string playlistUrl, int index) => _api.Playlist_RemoveAt(playlistUrl, index);
        public bool Playlist_MoveFiles(string playlistUrl, int[] fromIndices, int toIndex) => _api.Playlist_MoveFiles(playlistUrl, fromIndices, toIndex);
        /// <summary>
        /// This is the one playlist member that goes through QueueWrite. Its gate operation label
        /// is "Playlist_PlayNow".
        /// </summary>
        public bool Playlist_PlayNow(string playlistUrl) => QueueWrite(() => _api.Playlist_PlayNow(playlistUrl));

        // Pending File Info
        public string Pending_GetFileUrl() => _api.Pending_GetFileUrl();
        /// <summary>
        /// The pending-file reads cast their enum and call the host directly.
        /// </summary>
        public string Pending_GetFileProperty(FilePropertyType type) => _api.Pending_GetFileProperty((Plugin.FilePropertyType)type);
        public string Pending_GetFileTag(MetaDataType field) => _api.Pending_GetFileTag((Plugin.MetaDataType)field);

        // Podcasts
        public bool Podcasts_QuerySubscriptions(string query, out string[] ids) => _api.Podcasts_QuerySubscriptions(query, out ids);
        public bool Podcasts_GetSubscription(string id, out string[] subscription) => _api.Podcasts_GetSubscription(id, out subscription);
        public bool Podcasts_GetSubscriptionArtwork(string id, int index, out byte[] imageData) => _api.Podcasts_GetSubscriptionArtwork(id, index, out imageData);
        public bool Podcasts_GetSubscriptionEpisodes(string id, out string[] urls) => _api.Podcasts_GetSubscriptionEpisodes(id, out urls);
        public bool Podcasts_GetSubscriptionEpisode(string id, int index, out string[] episode) => _api.Podcasts_GetSubscriptionEpisode(id, index, out episode);

        // Sync
        public string Sync_FileStart(string filename) => _api.Sync_FileStart(filename);
        public void Sync_FileEnd(string filename, bool success, string errorMessage) => _api.Sync_FileEnd(filename, success, errorMessage);
        public string Sync_FileDeleteStart(string filename) => _api.Sync_FileDeleteStart(filename);
        public void Sync_FileDeleteEnd(string filename, bool success, string errorMessage) => _api.Sync_FileDeleteEnd(filename, success, errorMessage);

        // Settings
        public string Setting_GetPersistentStoragePath() => _api.Setting_GetPersistentStoragePath();
        /// <summary>
        /// Settings reads are direct calls.
        /// </summary>
        public string Setting_GetSkin() => _api.Setting_GetSkin();
        /// <summary>
        /// Each of the three skin arguments is cast to its own Plugin enum. The colour comes back
        /// as the host's int.
        /// </summary>
        public int Setting_GetSkinElementColour(SkinElement element, ElementState state, ElementComponent component) =>
            _api.Setting_GetSkinElementColour((Plugin.SkinElement)element, (Plugin.ElementState)state, (Plugin.ElementComponent)component);
        public bool Setting_IsWindowBordersSkinned() => _api.Setting_IsWindowBordersSkinned();
        public string Setting_GetFieldName(MetaDataType field) => _api.Setting_GetFieldName((Plugin.MetaDataType)field);
        /// <summary>
        /// The host's data type is cast back to the core DataType.
        /// </summary>
        public DataType Setting_GetDataType(MetaDataType field) => (DataType)_api.Setting_GetDataType((Plugin.MetaDataType)field);
        public string Setting_GetLastFmUserId() => _api.Setting_GetLastFmUserId();
        public string Setting_GetWebProxy() => _api.Setting_GetWebProxy();
        /// <summary>
        /// value is typed object and is returned as the host supplied it, with no conversion.
        /// </summary>
        public bool Setting_GetValue(SettingId settingId, out object value) =>
            _api.Setting_GetValue((Plugin.SettingId)settingId, out value);
        /// <summary>
        /// Both the codec and the quality are cast by number.
        /// </summary>
        public string Setting_GetFileConvertCommandLine(FileCodec codec, EncodeQuality encodeQuality) =>
            _api.Setting_GetFileConvertCommandLine((Plugin.FileCodec)codec, (Plugin.EncodeQuality)encodeQuality);

        // Miscellaneous
        public IntPtr MB_GetWindowHandle() => _api.MB_GetWindowHandle();
        public void MB_RefreshPanels() => _api.MB_RefreshPanels();
        /// <summary>
        /// defaultText is passed through; any fallback to it is up to the host.
        /// </summary>
        public string MB_GetLocalisation(string id, string defaultText) => _api.MB_GetLocalisation(id, defaultText);
        public bool MB_ShowNowPlayingAssistant() => _api.MB_ShowNowPlayingAssistant();
        public void MB_SetBackgroundTaskMessage(string message) => _api.MB_SetBackgroundTaskMessage(message);
        public string MB_Evaluate(string expression, string sourceFileUrl)
        {
            // Gate on runtime: 3.4.1+ only.
            if (_api.MB_Evaluate == null)
                throw new NotSupportedException("MB_Evaluate requires MusicBee 3.4.1+ (API rev 55+)");
            // Reached only after the null check above.
            return _api.MB_Evaluate(expression, sourceFileUrl);
        }
        /// <summary>
        /// parameter is an object passed to the host untouched, and only command is cast.
        /// </summary>
        public bool MB_InvokeCommand(Command command, object parameter) =>
            _api.MB_InvokeCommand((Plugin.Command)command, parameter);
        /// <summary>
        /// Both filter conditions are converted field by field, in the same order as the host's
        /// parameters.
        /// </summary>
        public bool MB_OpenFilterInTab(MetaDataType field1, ComparisonType comparison1, string value1, MetaDataType field2, ComparisonType comparison2, string value2) =>
            _api.MB_OpenFilterInTab((Plugin.MetaDataType)field1, (Plugin.ComparisonType)comparison1, value1, (Plugin.MetaDataType)field2, (Plugin.ComparisonType)comparison2, value2);
        public bool MB_SetWindowSize(int width, int height) => _api.MB_SetWindowSize(width, height);
        /// <summary>
        /// cancelDownload is passed through as given.
        /// </summary>
        public bool MB_DownloadFile(string url, DownloadTarget target, string targetFolder, bool cancelDownload) =>
            _api.MB_DownloadFile(url, (Plugin.DownloadTarget)target, targetFolder, cancelDownload);

        // Visualisers
        public bool MB_GetVisualiserInformation(out string[] visualiserNames, out string defaultVisualiserName, out WindowState defaultState, out WindowState currentState)
        {
            // The two window states come out as Plugin enums into locals and are cast to the core
            // WindowState afterwards. The name outputs pass straight through.
            var r = _api.MB_GetVisualiserInformation(out visualiserNames, out defaultVisualiserName, out var ds, out var cs);
            defaultState = (WindowState)ds;
            currentState = (WindowState)cs;
            return r;
        }
        /// <summary>
        /// The requested state is cast to the Plugin WindowState before the call.
        /// </summary>
        public bool MB_ShowVisualiser(string visualiserName, WindowState state) =>
            _api.MB_ShowVisualiser(visualiserName, (Plugin.WindowState)state);

        // Plugin Views
        public bool MB_GetPluginViewInformation(string pluginFilename, out string[] viewNames, out string defaultViewName, out WindowState defaultState, out WindowState currentState)
        {
            // Uses the same out-then-cast pattern as MB_GetVisualiserInformation, with
            // pluginFilename passed through.
            var r = _api.MB_GetPluginViewInformation(pluginFilename, out viewNames, out defaultViewName, out var ds, out var cs);
            defaultState = (WindowState)ds;
            currentState = (WindowState)cs;
            return r;
        }
        /// <summary>
        /// viewName and pluginFilename go to the host unchanged, and state is cast to the Plugin
        /// WindowState.
        /// </summary>
        public bool MB_ShowPluginView(string pluginFilename, string viewName, WindowState state) =>
            _api.MB_ShowPluginView(pluginFilename, viewName, (Plugin.WindowState)state);
    }
}

// Stand-in for the MusicBee SDK file (MusicBeeInterface.cs) that MusicBee itself supplies to its plugins: the
// SDK side of MusicBeePlugin.Plugin, with only the members the plugins use (the API struct of delegate fields and
// the nested enums). Compiled into both plugins (mb_ZalreRio and mb_MBXCast). Enum values equal those of the
// same-named ZalreRio.Core enums, because MusicBeeApiAdapter converts between them by numeric cast.
// A field the host does not supply stays null (the adapter tests NowPlaying_GetPeak, Library_GetNoArtworkUrl, MB_Evaluate).
using System;
using System.Runtime.InteropServices;

namespace MusicBeePlugin
{
    public partial class Plugin
    {
        /// <summary>
        /// Unlike the MusicBee SDK struct, this one has no leading interface-version and
        /// API-revision fields, so its field layout does not match the memory MusicBee hands a
        /// plugin; only code that reaches members by name carries over.
        /// </summary>
        public struct MusicBeeApiInterface
        {
            public Func<bool> Player_PlayPause;
            public Func<bool> Player_Stop;
            public Func<bool> Player_StopAfterCurrent;
            public Func<bool> Player_PlayNextTrack;
            public Func<bool> Player_PlayPreviousTrack;
            public Func<bool> Player_PlayNextAlbum;
            public Func<bool> Player_PlayPreviousAlbum;
            public Func<bool> Player_StartAutoDj;
            public Func<bool> Player_EndAutoDj;
            public Func<int> Player_GetPosition;
            public Func<int, bool> Player_SetPosition;
            public Func<float> Player_GetVolume;
            public Func<float, bool> Player_SetVolume;
            public Func<bool> Player_GetMute;
            public Func<bool, bool> Player_SetMute;
            public Func<bool> Player_GetShuffle;
            public Func<bool, bool> Player_SetShuffle;
            public Func<RepeatMode> Player_GetRepeat;
            public Func<RepeatMode, bool> Player_SetRepeat;
            public Func<PlayState> Player_GetPlayState;
            public Func<bool> Player_GetStopAfterCurrentEnabled;
            public Func<bool> Player_GetAutoDjEnabled;
            public Func<bool> Player_GetEqualiserEnabled;
            public Func<bool, bool> Player_SetEqualiserEnabled;
            public Func<bool> Player_GetDspEnabled;
            public Func<bool, bool> Player_SetDspEnabled;
            public Func<bool> Player_GetCrossfade;
            public Func<bool, bool> Player_SetCrossfade;
            public Func<ReplayGainMode> Player_GetReplayGainMode;
            public Func<ReplayGainMode, bool> Player_SetReplayGainMode;
            public Func<bool> Player_GetScrobbleEnabled;
            public Func<bool, bool> Player_SetScrobbleEnabled;
            public Func<int, int> Player_QueueRandomTracks;
            public Func<bool> Player_GetShowTimeRemaining;
            public Func<bool> Player_GetShowRatingTrack;
            public Func<bool> Player_GetShowRatingLove;
            public Func<bool> Player_ShowEqualiser;
            public Func<PlayButtonType, bool> Player_GetButtonEnabled;
            public Player_GetOutputDevicesDelegate Player_GetOutputDevices;
            public Func<string, bool> Player_SetOutputDevice;
            public Func<string, bool, bool, ReplayGainMode, int> Player_OpenStreamHandle;
            public Func<string, PlayStatisticType, bool, bool> Player_UpdatePlayStatistics;
            public Func<string> NowPlaying_GetFileUrl;
            public Func<int> NowPlaying_GetDuration;
            public Func<MetaDataType, string> NowPlaying_GetFileTag;
            public NowPlaying_GetFileTagsDelegate NowPlaying_GetFileTags;
            public Func<FilePropertyType, string> NowPlaying_GetFileProperty;
            public Func<string> NowPlaying_GetArtwork;
            public Func<string> NowPlaying_GetArtworkUrl;
            public Func<string> NowPlaying_GetDownloadedArtwork;
            public Func<string> NowPlaying_GetDownloadedArtworkUrl;
            public Func<string> NowPlaying_GetLyrics;
            public Func<string> NowPlaying_GetDownloadedLyrics;
            public Func<int, string> NowPlaying_GetArtistPicture;
            public Func<string> NowPlaying_GetArtistPictureThumb;
            public PictureUrlsDelegate NowPlaying_GetArtistPictureUrls;
            public Func<bool> NowPlaying_IsSoundtrack;
            public PictureUrlsDelegate NowPlaying_GetSoundtrackPictureUrls;
            public Func<float[], int> NowPlaying_GetSpectrumData;
            public Func<float[], bool> NowPlaying_GetSoundGraph;
            public Func<float[], float[], bool> NowPlaying_GetSoundGraphEx;
            public Func<float[], bool, bool> NowPlaying_GetPeak;
            public Func<int> NowPlayingList_GetCurrentIndex;
            public Func<int, int> NowPlayingList_GetNextIndex;
            public Func<bool> NowPlayingList_IsAnyPriorTracks;
            public Func<bool> NowPlayingList_IsAnyFollowingTracks;
            public Func<int, string> NowPlayingList_GetListFileUrl;
            public Func<int, MetaDataType, string> NowPlayingList_GetFileTag;
            public NowPlayingList_GetFileTagsDelegate NowPlayingList_GetFileTags;
            public Func<int, FilePropertyType, string> NowPlayingList_GetFileProperty;
            public Func<bool> NowPlayingList_Clear;
            public Func<string, bool> NowPlayingList_PlayNow;
            public Func<string, bool> NowPlayingList_QueueNext;
            public Func<string, bool> NowPlayingList_QueueLast;
            public Func<string[], bool> NowPlayingList_QueueFilesNext;
            public Func<string[], bool> NowPlayingList_QueueFilesLast;
            public Func<int, bool> NowPlayingList_RemoveAt;
            public Func<int[], int, bool> NowPlayingList_MoveFiles;
            public Func<bool> NowPlayingList_PlayLibraryShuffled;
            public Func<string, bool> NowPlayingList_QueryFiles;
            public Func<string> NowPlayingList_QueryGetNextFile;
            public QueryFilesExDelegate NowPlayingList_QueryFilesEx;
            public Func<string, FilePropertyType, string> Library_GetFileProperty;
            public Func<string, MetaDataType, string> Library_GetFileTag;
            public Library_GetFileTagsDelegate Library_GetFileTags;
            public Func<string, MetaDataType, string, bool> Library_SetFileTag;
            public Func<string, bool> Library_CommitTagsToFile;
            public Func<string, LyricsType, string> Library_GetLyrics;
            public Func<string, int, string> Library_GetArtworkUrl;
            public Library_GetArtworkExDelegate Library_GetArtworkEx;
            public Func<string, int, byte[], bool> Library_SetArtworkEx;
            public Func<string, int, int, string> Library_GetArtistPicture;
            public Func<string, string> Library_GetArtistPictureThumb;
            public Library_GetArtistPictureUrlsDelegate Library_GetArtistPictureUrls;
            public Func<string, bool> Library_QueryFiles;
            public Func<string> Library_QueryGetNextFile;
            public QueryFilesExDelegate Library_QueryFilesEx;
            public Func<string, double, string> Library_QuerySimilarArtists;
            public Func<string, string, string, bool> Library_QueryLookupTable;
            public Func<string, string> Library_QueryGetLookupTableValue;
            public Func<string, LibraryCategory, string> Library_AddFileToLibrary;
            public Func<string, DeviceIdType, string> Library_GetDevicePersistentId;
            public Func<string, DeviceIdType, string, bool> Library_SetDevicePersistentId;
            public Library_FindDevicePersistentIdDelegate Library_FindDevicePersistentId;
            public Library_GetSyncDeltaDelegate Library_GetSyncDelta;
            public Func<int, string> Library_GetNoArtworkUrl;
            public Func<bool> Playlist_QueryPlaylists;
            public Func<string> Playlist_QueryGetNextPlaylist;
            public Func<string, string> Playlist_GetName;
            public Func<string, PlaylistFormat> Playlist_GetType;
            public Func<string, string, bool> Playlist_IsInList;
            public Func<string, bool> Playlist_QueryFiles;
            public Func<string> Playlist_QueryGetNextFile;
            public QueryFilesExDelegate Playlist_QueryFilesEx;
            public Func<string, string, string[], string> Playlist_CreatePlaylist;
            public Func<string, bool> Playlist_DeletePlaylist;
            public Func<string, string[], bool> Playlist_SetFiles;
            public Func<string, string[], bool> Playlist_AppendFiles;
            public Func<string, int, bool> Playlist_RemoveAt;
            public Func<string, int[], int, bool> Playlist_MoveFiles;
            public Func<string, bool> Playlist_PlayNow;
            public Func<string> Pending_GetFileUrl;
            public Func<FilePropertyType, string> Pending_GetFileProperty;
            public Func<MetaDataType, string> Pending_GetFileTag;
            public QueryFilesExDelegate Podcasts_QuerySubscriptions;
            public QueryFilesExDelegate Podcasts_GetSubscription;
            public Podcasts_GetSubscriptionArtworkDelegate Podcasts_GetSubscriptionArtwork;
            public QueryFilesExDelegate Podcasts_GetSubscriptionEpisodes;
            public Podcasts_GetSubscriptionEpisodeDelegate Podcasts_GetSubscriptionEpisode;
            public Func<string, string> Sync_FileStart;
            public Action<string, bool, string> Sync_FileEnd;
            public Func<string, string> Sync_FileDeleteStart;
            public Action<string, bool, string> Sync_FileDeleteEnd;
            public Func<string> Setting_GetPersistentStoragePath;
            public Func<string> Setting_GetSkin;
            public Func<SkinElement, ElementState, ElementComponent, int> Setting_GetSkinElementColour;
            public Func<bool> Setting_IsWindowBordersSkinned;
            public Func<MetaDataType, string> Setting_GetFieldName;
            public Func<MetaDataType, DataType> Setting_GetDataType;
            public Func<string> Setting_GetLastFmUserId;
            public Func<string> Setting_GetWebProxy;
            public Setting_GetValueDelegate Setting_GetValue;
            public Func<FileCodec, EncodeQuality, string> Setting_GetFileConvertCommandLine;
            public Func<IntPtr> MB_GetWindowHandle;
            public Action MB_RefreshPanels;
            public Func<string, string, string> MB_GetLocalisation;
            public Func<bool> MB_ShowNowPlayingAssistant;
            public Action<string> MB_SetBackgroundTaskMessage;
            public Func<string, string, string> MB_Evaluate;
            public Func<Command, object, bool> MB_InvokeCommand;
            public Func<MetaDataType, ComparisonType, string, MetaDataType, ComparisonType, string, bool> MB_OpenFilterInTab;
            public Func<int, int, bool> MB_SetWindowSize;
            public Func<string, DownloadTarget, string, bool, bool> MB_DownloadFile;
            public MB_GetVisualiserInformationDelegate MB_GetVisualiserInformation;
            public Func<string, WindowState, bool> MB_ShowVisualiser;
            public MB_GetPluginViewInformationDelegate MB_GetPluginViewInformation;
            public Func<string, string, WindowState, bool> MB_ShowPluginView;
            public MB_AddMenuItemDelegate MB_AddMenuItem;
            public MB_SendNotificationDelegate MB_SendNotification;

            // The plugin copies the struct the host hands to Plugin.Initialise; this stand-in's host
            // passes a GCHandle to the boxed struct.
            public void Initialise(IntPtr apiInterfacePtr)
            {
                // The MusicBee SDK's Initialise instead copies the struct's bytes from the pointer
                // MusicBee supplies, sized by the interface version it reads first; this GCHandle
                // lookup works only with a pointer made by GCHandle.ToIntPtr over a boxed struct,
                // not with the memory MusicBee itself passes.
                this = (MusicBeeApiInterface)GCHandle.FromIntPtr(apiInterfacePtr).Target;
            }
        }

        public delegate void MB_SendNotificationDelegate(CallbackType type);
        public delegate System.Windows.Forms.ToolStripItem MB_AddMenuItemDelegate(string menuPath, string hotkeyDescription, EventHandler handler);

        public class PluginInfo
        {
            public PluginType Type;
            public string Name;
            public string Description;
            public string Author;
            public short VersionMajor;
            public short VersionMinor;
            public short Revision;
            public short MinApiRevision;
            public ReceiveNotificationFlags ReceiveNotifications;
            public int ConfigurationPanelHeight;
        }

        /// <summary>
        /// The SDK names further plugin kinds besides these two; a PluginInfo built against this
        /// stub can declare only General or Upnp by name.
        /// </summary>
        public enum PluginType { General = 1, Upnp = 12 }
        /// <summary>
        /// The SDK also defines flags for other notification groups, such as data-stream and
        /// download events; they cannot be requested by name here.
        /// </summary>
        [Flags] public enum ReceiveNotificationFlags { StartupOnly = 0x0, PlayerEvents = 0x1, TagEvents = 0x4 }
        /// <summary>
        /// The SDK lists many more notification kinds; a number not named here still converts to
        /// this enum, since C# enums take any value of their underlying type, but it matches none
        /// of these names.
        /// </summary>
        public enum NotificationType { PluginStartup = 0, TrackChanged = 1, PlayStateChanged = 2, VolumeMuteChanged = 5, VolumeLevelChanged = 6, NowPlayingListChanged = 7, TagsChanged = 11, RatingChanged = 13 }
        public enum CallbackType { RenderingDevicesChanged = 13 }
        public enum PluginCloseReason { MusicBeeClosing = 1, UserDisabled = 2 }

        public delegate bool Player_GetOutputDevicesDelegate(out string[] deviceNames, out string activeDeviceName);
        public delegate bool NowPlaying_GetFileTagsDelegate(MetaDataType[] fields, out string[] results);
        public delegate bool PictureUrlsDelegate(bool localOnly, out string[] urls);
        public delegate bool NowPlayingList_GetFileTagsDelegate(int index, MetaDataType[] fields, out string[] results);
        public delegate bool QueryFilesExDelegate(string query, out string[] files);
        public delegate bool Library_GetFileTagsDelegate(string fileUrl, MetaDataType[] fields, out string[] results);
        public delegate bool Library_GetArtworkExDelegate(string fileUrl, int index, bool retrievePictureData, out PictureLocations pictureLocations, out string pictureUrl, out byte[] imageData);
        public delegate bool Library_GetArtistPictureUrlsDelegate(string artistName, bool localOnly, out string[] urls);
        public delegate bool Library_FindDevicePersistentIdDelegate(DeviceIdType idType, string[] ids, out string[] values);
        public delegate bool Library_GetSyncDeltaDelegate(string[] cachedFiles, DateTime updatedSince, LibraryCategory categories, out string[] newFiles, out string[] updatedFiles, out string[] deletedFiles);
        public delegate bool Podcasts_GetSubscriptionArtworkDelegate(string id, int index, out byte[] imageData);
        public delegate bool Podcasts_GetSubscriptionEpisodeDelegate(string id, int index, out string[] episode);
        public delegate bool Setting_GetValueDelegate(SettingId settingId, out object value);
        public delegate bool MB_GetVisualiserInformationDelegate(out string[] visualiserNames, out string defaultVisualiserName, out WindowState defaultState, out WindowState currentState);
        public delegate bool MB_GetPluginViewInformationDelegate(string pluginFilename, out string[] viewNames, out string defaultViewName, out WindowState defaultState, out WindowState currentState);

        public enum MetaDataType { TrackTitle, Artist, Album, AlbumArtist, SortAlbumArtist, Composer, Genre, Year, TrackNo, DiscNo, Comment, Mood, Rating, RatingLove, RatingAlbum, Custom1, Custom2, Custom3, Custom4, Custom5, Custom6, Custom7, Custom8, Custom9, Custom10, Custom11, Custom12, Custom13, Custom14, Custom15, Custom16 }
        public enum FilePropertyType { Duration, Kind, Format, Size, Bitrate, SampleRate, DateAdded, LastPlayed, PlayCount }
        public enum PlayState { Undefined, Loading, Playing = 3, Paused = 6, Stopped = 7 }
        public enum RepeatMode { None, All, One }
        public enum ReplayGainMode { Off, Track, Album, Smart }
        public enum WindowState { Off = -1, Normal = 0, Fullscreen = 1, Desktop = 2 }
        public enum SkinElement { SkinSubPanel = 0, SkinButton = 2, SkinInputControl = 7, SkinInputPanel = 10, SkinInputPanelLabel = 14, SkinTrackAndArtistPanel = -1 }
        public enum ElementState { ElementStateDefault }
        public enum ElementComponent { ComponentBorder, ComponentBackground, ComponentForeground }
        public enum FileCodec { Mp3 }
        public enum EncodeQuality { HighQuality }
        /// <summary>
        /// This enum, and LyricsType, PictureLocations, LibraryCategory, DeviceIdType, SettingId,
        /// Command, ComparisonType, DownloadTarget and PlaylistFormat below, has no members in this
        /// stub, unlike the SDK, which names values for each; code built here can pass only
        /// default, which is 0, or a cast number.
        /// </summary>
        public enum PlayButtonType { }
        public enum PlayStatisticType { NoChange, IncreasePlayCount, IncreaseSkipCount }
        public enum LyricsType { }
        public enum PictureLocations { }
        public enum LibraryCategory { }
        public enum DeviceIdType { }
        public enum SettingId { }
        public enum Command { }
        public enum ComparisonType { }
        public enum DownloadTarget { }
        public enum DataType { String, Number }
        public enum PlaylistFormat { }
    }
}

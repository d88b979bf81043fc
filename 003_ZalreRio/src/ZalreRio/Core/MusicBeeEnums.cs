namespace ZalreRio.Core
{
    // MusicBee's enums as the hub names them. Values equal those of the same-named MusicBeePlugin.Plugin enums
    // (the SDK side), because MusicBeeApiAdapter converts between them by numeric cast. REST parses and prints
    // their names (Enum.TryParse / Enum.GetNames), so only the names the code uses are listed.
    public enum MetaDataType
    {
        TrackTitle, Artist, Album, AlbumArtist, SortAlbumArtist, Composer, Genre, Year, TrackNo, DiscNo, Comment, Mood,
        Rating, RatingLove, RatingAlbum,
        Custom1, Custom2, Custom3, Custom4, Custom5, Custom6, Custom7, Custom8,
        Custom9, Custom10, Custom11, Custom12, Custom13, Custom14, Custom15, Custom16
    }

    public enum FilePropertyType { Duration, Kind, Format, Size, Bitrate, SampleRate, DateAdded, LastPlayed, PlayCount }

    public enum PlayState { Undefined, Loading, Playing = 3, Paused = 6, Stopped = 7 }

    public enum ElementState { ElementStateDefault }

    public enum ElementComponent { ComponentBorder, ComponentBackground, ComponentForeground }

    public enum FileCodec { Mp3 }

    public enum EncodeQuality { HighQuality }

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

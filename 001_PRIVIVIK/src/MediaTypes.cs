/*
 * Holds one static table of media file types, each tied to its codecs, and answers lookups against
 * it. Private factory helpers build shared codec records first, then the type list that All
 * exposes. ByExtension indexes All without regard to case for content-type lookup, and Extensions
 * and Set filter All by kind. NeedsTranscodeByCodec scans the codecs of every type for one that is
 * not browser-playable and whose token appears in a given word. All state is static and is built
 * once, in declaration order, when the type initializes.
 */
namespace PRIVIVIK;

/// <summary>
/// The one registry of media file types and codecs; PathValidator, TranscodeEligibility, the hub's
/// media handlers and the Shell's Cast seams read their tables from it.
/// </summary>
public static class MediaTypes
{
    /// <summary>
    /// The tokens are lower-case fragments that NeedsTranscodeByCodec looks for anywhere inside a
    /// codec word, ignoring case. The browser flag decides whether a match counts.
    /// </summary>
    private static MediaCodec Codec(string name, string display, MediaKind kind, Compression compression, bool browser, params string[] tokens)
        => new MediaCodec { Name = name, DisplayName = display, Kind = kind, Compression = compression, BrowserPlayable = browser, KindTokens = tokens };

    /// <summary>
    /// Each codec is one shared record, reused by every type that carries it: Aac sits in .m4a and
    /// .aac, and Dsd sits in .dsf and .dff. These fields must stay declared above All, because
    /// static initializers run in text order and All would otherwise capture nulls.
    /// </summary>
    private static readonly MediaCodec Mp3 = Codec("mp3", "MP3", MediaKind.Audio, Compression.Lossy, true, "mp3", "mpeg audio");
    private static readonly MediaCodec Aac = Codec("aac", "AAC", MediaKind.Audio, Compression.Lossy, true, "aac", "m4a");
    private static readonly MediaCodec Alac = Codec("alac", "Apple Lossless", MediaKind.Audio, Compression.Lossless, false, "alac", "apple lossless");
    private static readonly MediaCodec Flac = Codec("flac", "FLAC", MediaKind.Audio, Compression.Lossless, true, "flac");
    private static readonly MediaCodec Vorbis = Codec("vorbis", "Ogg Vorbis", MediaKind.Audio, Compression.Lossy, true, "ogg", "vorbis");
    private static readonly MediaCodec Opus = Codec("opus", "Opus", MediaKind.Audio, Compression.Lossy, true, "opus");
    private static readonly MediaCodec Pcm = Codec("pcm", "PCM", MediaKind.Audio, Compression.Lossless, true, "wav", "pcm");
    private static readonly MediaCodec Aiff = Codec("aiff", "AIFF", MediaKind.Audio, Compression.Lossless, false, "aiff", "aif");
    private static readonly MediaCodec Wma = Codec("wma", "Windows Media Audio", MediaKind.Audio, Compression.Varies, false, "wma", "windows media audio");
    private static readonly MediaCodec Ape = Codec("ape", "Monkey's Audio", MediaKind.Audio, Compression.Lossless, false, "ape", "monkey's audio");
    private static readonly MediaCodec WavPack = Codec("wavpack", "WavPack", MediaKind.Audio, Compression.Lossless, false, "wv", "wavpack");
    private static readonly MediaCodec Tak = Codec("tak", "TAK", MediaKind.Audio, Compression.Lossless, false, "tak");
    private static readonly MediaCodec Tta = Codec("tta", "True Audio", MediaKind.Audio, Compression.Lossless, false, "tta", "true audio");
    private static readonly MediaCodec Dsd = Codec("dsd", "DSD", MediaKind.Audio, Compression.Lossless, false, "dsd", "dsf", "dff");
    private static readonly MediaCodec Mpc = Codec("mpc", "Musepack", MediaKind.Audio, Compression.Lossy, false, "mpc", "musepack");
    private static readonly MediaCodec Mqa = Codec("mqa", "MQA", MediaKind.Audio, Compression.Lossy, false, "mqa");
    private static readonly MediaCodec H264 = Codec("h264", "H.264", MediaKind.Video, Compression.Lossy, true, "h264", "avc");
    private static readonly MediaCodec Vp9 = Codec("vp9", "VP9", MediaKind.Video, Compression.Lossy, true, "vp9");
    /// <summary>
    /// Catch-all for containers whose video codec is not singled out. It is not browser-playable,
    /// so any kind word containing "video" counts as needing a transcode.
    /// </summary>
    private static readonly MediaCodec OtherVideo = Codec("video", "Other video", MediaKind.Video, Compression.Lossy, false, "video");

    /// <summary>
    /// Browsable follows from the kind alone: it is true for audio and video and false for images
    /// and PDF. Servable is true for every type. NeedsTranscode is set per type, separately from
    /// the codecs' browser flags.
    /// </summary>
    private static MediaFileType Type(string ext, string format, MediaKind kind, string contentType, bool analyzable, bool needsTranscode, params MediaCodec[] codecs)
        => new MediaFileType
        {
            Extension = ext, FormatName = format, Kind = kind, ContentType = contentType,
            Browsable = kind == MediaKind.Audio || kind == MediaKind.Video, Servable = true,
            Analyzable = analyzable, NeedsTranscode = needsTranscode, Codecs = codecs
        };

    /// <summary>Every file type the hub knows, keyed by extension (with the dot, lower case).</summary>
    public static readonly IReadOnlyList<MediaFileType> All = new[]
    {
        Type(".mp3", "MP3", MediaKind.Audio, "audio/mpeg", true, false, Mp3),
        Type(".m4a", "MP4 audio", MediaKind.Audio, "audio/mp4", true, false, Aac, Alac),
        Type(".aac", "AAC", MediaKind.Audio, "audio/aac", true, false, Aac),
        Type(".flac", "FLAC", MediaKind.Audio, "audio/flac", true, false, Flac),
        Type(".ogg", "Ogg", MediaKind.Audio, "audio/ogg", true, false, Vorbis, Opus),
        Type(".opus", "Opus", MediaKind.Audio, "audio/ogg", true, false, Opus),
        Type(".wav", "WAV", MediaKind.Audio, "audio/wav", true, false, Pcm),
        Type(".aiff", "AIFF", MediaKind.Audio, "audio/aiff", true, true, Aiff),
        Type(".aif", "AIFF", MediaKind.Audio, "audio/aiff", true, true, Aiff),
        Type(".wma", "Windows Media Audio", MediaKind.Audio, "audio/x-ms-wma", true, true, Wma),
        Type(".ape", "Monkey's Audio", MediaKind.Audio, "audio/ape", true, true, Ape),
        Type(".wv", "WavPack", MediaKind.Audio, "audio/wavpack", true, true, WavPack),
        Type(".tak", "TAK", MediaKind.Audio, "audio/x-tak", true, true, Tak),
        Type(".tta", "True Audio", MediaKind.Audio, "audio/x-tta", true, true, Tta),
        Type(".dsf", "DSD Stream File", MediaKind.Audio, "audio/x-dsf", true, true, Dsd),
        Type(".dff", "DSDIFF", MediaKind.Audio, "audio/x-dff", true, true, Dsd),
        Type(".mpc", "Musepack", MediaKind.Audio, "audio/x-musepack", true, true, Mpc),
        Type(".mqa", "MQA", MediaKind.Audio, "audio/flac", false, false, Mqa),
        Type(".mp4", "MP4", MediaKind.Video, "video/mp4", false, false, H264),
        Type(".m4v", "MP4 video", MediaKind.Video, "video/mp4", false, false, H264),
        Type(".mkv", "Matroska", MediaKind.Video, "video/x-matroska", false, false, H264, Vp9, OtherVideo),
        Type(".webm", "WebM", MediaKind.Video, "video/webm", false, false, Vp9),
        Type(".avi", "AVI", MediaKind.Video, "video/x-msvideo", false, false, OtherVideo),
        Type(".mov", "QuickTime", MediaKind.Video, "video/quicktime", false, false, H264, OtherVideo),
        Type(".wmv", "Windows Media Video", MediaKind.Video, "video/x-ms-wmv", false, false, OtherVideo),
        Type(".mpg", "MPEG video", MediaKind.Video, "video/mpeg", false, false, OtherVideo),
        Type(".mpeg", "MPEG video", MediaKind.Video, "video/mpeg", false, false, OtherVideo),
        Type(".jpg", "JPEG", MediaKind.Image, "image/jpeg", false, false),
        Type(".jpeg", "JPEG", MediaKind.Image, "image/jpeg", false, false),
        Type(".png", "PNG", MediaKind.Image, "image/png", false, false),
        Type(".gif", "GIF", MediaKind.Image, "image/gif", false, false),
        Type(".bmp", "Bitmap", MediaKind.Image, "image/bmp", false, false),
        Type(".webp", "WebP", MediaKind.Image, "image/webp", false, false),
        Type(".pdf", "PDF", MediaKind.Pdf, "application/pdf", false, false),
    };

    /// <summary>
    /// Built from All right after it, so extensions must stay unique ignoring case. ToDictionary
    /// throws on a duplicate, which would fail the type's initialization on first use.
    /// </summary>
    private static readonly Dictionary<string, MediaFileType> ByExtension = All.ToDictionary(t => t.Extension, StringComparer.OrdinalIgnoreCase);

    /// <summary>The extensions (with the dot) of every type of this kind.</summary>
    public static string[] Extensions(MediaKind kind) => All.Where(t => t.Kind == kind).Select(t => t.Extension).ToArray();

    /// <summary>The extensions of this kind as a set; <paramref name="ignoreCase"/> picks the comparer.</summary>
    public static HashSet<string> Set(MediaKind kind, bool ignoreCase)
        => new HashSet<string>(Extensions(kind), ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>The content type of a file by its extension; application/octet-stream when unknown.</summary>
    public static string ContentTypeFor(string path)
    {
        // Path.GetExtension can throw ArgumentException for invalid path characters on some
        // runtimes. That case, like a null path, ends in the octet-stream default.
        string ext = null;
        try { ext = Path.GetExtension(path ?? ""); } catch (ArgumentException) { }
        // A path with no extension gives an empty string, which matches no key. "Song.FLAC" gives
        // ".FLAC", which is found without regard to case as audio/flac.
        return ext != null && ByExtension.TryGetValue(ext, out var type) ? type.ContentType : "application/octet-stream";
    }

    /// <summary>
    /// Whether MusicBee's codec class for a file (its "kind" word, e.g. "Monkey's Audio") names a
    /// codec a browser or speaker cannot play untouched. An unknown or empty word needs none.
    /// </summary>
    public static bool NeedsTranscodeByCodec(string kind)
    {
        // A null, empty or blank word returns false before the table is scanned.
        if (string.IsNullOrWhiteSpace(kind)) return false;
        var word = kind.Trim();
        // Distinct folds codecs shared by several types, so each is tested once. A word needs a
        // transcode when any codec that is not browser-playable has a token inside it. "Monkey's
        // Audio" contains Ape's "monkey's audio" and gives true, while "MP3" contains only
        // browser-playable tokens and gives false.
        return All.SelectMany(t => t.Codecs).Distinct()
            .Any(c => !c.BrowserPlayable && c.KindTokens.Any(k => word.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0));
    }
}

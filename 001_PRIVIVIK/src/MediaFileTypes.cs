namespace PRIVIVIK;

/// <summary>One codec the registry knows about.</summary>
public sealed class MediaCodec
{
    public string Name { get; internal set; }
    public string DisplayName { get; internal set; }
    public MediaKind Kind { get; internal set; }
    public Compression Compression { get; internal set; }

    /// <summary>Whether a browser can decode it.</summary>
    public bool BrowserPlayable { get; internal set; }
    public string[] KindTokens { get; internal set; }
}

/// <summary>
/// One media file type the hub understands: what it is, whether to treat it as media,
/// whether the app will serve it, and whether it plays untouched.
/// The file-type key is the extension including the dot.
/// </summary>
public sealed class MediaFileType
{
    /// <summary>File-type key as given, including the leading dot, .flac.</summary>
    public string Extension { get; internal set; }
    /// <summary>What the bytes parse as, MP3, FLAC, Ogg Vorbis, MP4, MKV.</summary>
    public string FormatName { get; internal set; }
    /// <summary>The container's payload: music or video.</summary>
    public MediaKind Kind { get; internal set; }
    /// <summary>Primary codec or <c>varied</c>.</summary>
    public string ContentType { get; internal set; }
    /// <summary>Whether MusicBee shows this type at all.</summary>
    public bool Browsable { get; internal set; }
    /// <summary>Whether PRIVIVIK will serve it over HTTP.</summary>
    public bool Servable { get; internal set; }
    /// <summary>Whether the analysis pipeline will decode it.</summary>
    public bool Analyzable { get; internal set; }
    /// <summary>Whether a browser element cannot play the bytes untouched.</summary>
    public bool NeedsTranscode { get; internal set; }
    /// <summary>Every codec this type can carry.</summary>
    public MediaCodec[] Codecs { get; internal set; }

    /// <summary>True when this type carries more than one codec.</summary>
    public bool CodecVaries => Codecs != null && Codecs.Length > 1;

    /// <summary>
    /// The type's compression when every codec agrees. Types whose codecs disagree
    /// report <see cref="PRIVIVIK.Compression.Varies"/>; no codecs report Unknown.
    /// </summary>
    public Compression Compression
    {
        // The value is recomputed on every read from the current Codecs array.
        get
        {
            // A null or empty codec list reports Unknown, never Varies.
            if (Codecs == null || Codecs.Length == 0) return Compression.Unknown;
            var first = Codecs[0].Compression;
            // A single codec reports its own compression. Two lossless codecs report lossless; one
            // lossless plus one lossy reports Varies.
            return Codecs.All(c => c.Compression == first) ? first : Compression.Varies;
        }
    }
}

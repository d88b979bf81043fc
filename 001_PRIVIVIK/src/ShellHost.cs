using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using PRIVIVIK.Cast;

namespace PRIVIVIK;

/// <summary>
/// Unknown is the first member, so a default value is Unknown.
/// </summary>
public enum Compression
{
    Unknown,
    Lossy,
    Lossless,
    Varies,
}

/// Verdict applied to one entry.
public enum EntryVerdict
{
    /// <summary>
    /// Explicit values stay fixed if members are reordered.
    /// </summary>
    Fine = 0,
    Wrong = 1,
    Extra = 2,
}

/// Broad media type of a file.
public enum MediaKind
{
    Unknown,
    Audio,
    Video,
    Image,
    Pdf,
}

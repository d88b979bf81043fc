using System;
using System.IO;
using System.Linq;

namespace PRIVIVIK;

/// <summary>
/// PRIVIVIK-owned path and file-type validation. Centralises what was previously
/// scattered up within per-class IsValidImagePath / IsValidAudioPath helpers.
/// </summary>
public static class PathValidator
{
    // Tables come from MediaTypes (the one source of truth); these are derived views.
    public static readonly string[] ImageExtensions = MediaTypes.Extensions(MediaKind.Image);
    /// <summary>
    /// Static fields initialise in textual order, and the lookup sets below read these arrays, so
    /// these fields must stay above the sets.
    /// </summary>
    public static readonly string[] AudioExtensions = MediaTypes.Extensions(MediaKind.Audio);
    // Audio PRIVIVIK considers but cannot analyze is a distinct state (most commonly MQA):
    // PathValidator.CanAnalyze excludes them.
    public static readonly string[] UnsupportedAudioExtensions = MediaTypes.All
        .Where(t => t.Kind == MediaKind.Audio && !t.Analyzable)
        .Select(t => t.Extension).ToArray();

    // Analyzable formats FFmpeg can only read through a temporary WAV.
    public static readonly string[] TranscodeExtensions = MediaTypes.All
        .Where(t => t.NeedsTranscode)
        .Select(t => t.Extension).ToArray();
    public static readonly string[] VideoExtensions = MediaTypes.Extensions(MediaKind.Video);
    public static readonly string[] PdfExtensions = MediaTypes.Extensions(MediaKind.Pdf);

    // O(1) membership sets (PathValidator is called per filter + scan candidate).
    private static readonly System.Collections.Generic.HashSet<string> _audioSet =
        new System.Collections.Generic.HashSet<string>(AudioExtensions, System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unsupported audio is also in the audio set; CanAnalyze subtracts it, so an extension listed
    /// in both counts as not analyzable.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> _unsupportedAudioSet =
        new System.Collections.Generic.HashSet<string>(UnsupportedAudioExtensions, System.StringComparer.OrdinalIgnoreCase);
    private static readonly System.Collections.Generic.HashSet<string> _transcodeSet =
        new System.Collections.Generic.HashSet<string>(TranscodeExtensions, System.StringComparer.OrdinalIgnoreCase);
    private static readonly System.Collections.Generic.HashSet<string> _videoSet =
        new System.Collections.Generic.HashSet<string>(VideoExtensions, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>True for audio formats that are not in the unsupported list.</summary>
    public static bool CanAnalyze(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return false;
        // Path.GetExtension keeps the leading dot, e.g. ".flac", so the sets are matched against
        // dotted strings, ignoring case; a name with no dot gives empty and fails.
        string extension = Path.GetExtension(filePath);
        return !string.IsNullOrEmpty(extension) && _audioSet.Contains(extension) && !_unsupportedAudioSet.Contains(extension);
    }

    /// <summary>True for analyzable formats FFmpeg can only read through a WAV.</summary>
    public static bool NeedsTranscode(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return false;
        string ext = Path.GetExtension(filePath);
        return !string.IsNullOrEmpty(ext) && _transcodeSet.Contains(ext);
    }

    /// <summary>True when <paramref name="filePath"/> has a video extension.</summary>
    public static bool IsVideo(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return false;

        string extension = Path.GetExtension(filePath);
        return !string.IsNullOrEmpty(extension) && _videoSet.Contains(extension);
    }

    /// <summary>
    /// Only a segment that is exactly ".." counts: "C:\a\..\b.mp3" matches, "foo..bar.mp3" and
    /// "..." do not. Both '\' and '/' end a segment.
    /// </summary>
    private static bool HasTraversalSegment(string path)
    {
        // A whole ".." segment. Anywhere-".." would reject "foo..bar.mp3".
        if (string.IsNullOrEmpty(path))
            return false;
        int segStart = 0;
        // Running to i == Length treats the end of the string as a separator, so a trailing
        // segment as in "C:\a\.." is checked too.
        for (int i = 0; i <= path.Length; i++)
        {
            if (i == path.Length || path[i] == '\\' || path[i] == '/')
            {
                if (i - segStart == 2 && path[segStart] == '.' && path[segStart + 1] == '.')
                    return true;
                segStart = i + 1;
            }
        }
        return false;
    }

    /// <summary>
    /// True only when the path is non-blank, has no control or reserved characters, is absolute,
    /// has no ".." segment, has an allowed extension and normalises without throwing. Otherwise
    /// errorReason holds one short message.
    /// </summary>
    public static bool IsValid(string path, string[] allowedExtensions, out string errorReason)
    {
        errorReason = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            errorReason = "Path is empty";
            return false;
        }

        // Control characters (incl. NUL) and Windows-invalid chars (<>|") never belong in a path;
        // reject before any filesystem call.
        foreach (char c in path)
        {
            // Below 0x20 covers NUL, tab, CR and LF. These are rejected here, so the Path calls
            // below never see them.
            if (c < 0x20 || c == '"' || c == '<' || c == '>' || c == '|')
            {
                errorReason = "Path contains invalid characters";
                return false;
            }
        }

        // Path APIs can throw on malformed input depending on the runtime; these throws become
        // false with a reason instead of escaping.
        try
        {
            return IsValidCore(path, allowedExtensions, out errorReason);
        }
        catch (ArgumentException)
        {
            errorReason = "Path contains invalid characters";
            return false;
        }
        catch (NotSupportedException)
        {
            errorReason = "Invalid path format";
            return false;
        }
        catch (PathTooLongException)
        {
            errorReason = "Invalid path format";
            return false;
        }
    }

    private static bool IsValidCore(string path, string[] allowedExtensions, out string errorReason)
    {
        errorReason = null;
        if (!Path.IsPathRooted(path))
        {
            errorReason = "Path must be absolute";
            return false;
        }

        // Must come before GetFullPath: normalization would erase traversal.
        if (HasTraversalSegment(path))
        {
            errorReason = "Path traversal detected";
            return false;
        }

        string extension = Path.GetExtension(path);
        if (string.IsNullOrEmpty(extension))
        {
            errorReason = "Path has no file extension";
            return false;
        }

        // Only this side is lowered and the compare is exact, so allowedExtensions entries must be
        // lowercase and dotted, e.g. ".mp3".
        string lowerExtension = extension.ToLowerInvariant();
        bool extensionMatched = false;
        for (int i = 0; i < allowedExtensions.Length; i++)
        {
            if (lowerExtension == allowedExtensions[i])
            {
                extensionMatched = true;
                break;
            }
        }

        if (!extensionMatched)
        {
            errorReason = "Invalid file extension";
            return false;
        }

        try
        {
            // The result is discarded; the call only proves the path normalises. Any exception,
            // not only the three IsValid catches, gives "Invalid path format".
            Path.GetFullPath(path);
        }
        catch
        {
            errorReason = "Invalid path format";
            return false;
        }

        return true;
    }

    /// <summary>
    /// True when <paramref name="filePath"/>, after full normalization, is contained
    /// within <paramref name="rootPath"/>. Both sides are normalized
    /// with Path.GetFullPath; comparison is case-insensitive because Windows paths
    /// are. Use this when filtering arbitrary audio paths against the configured
    /// MusicBee music root before touching the file.
    /// </summary>
    public static bool IsUnderRoot(string filePath, string rootPath, out string errorReason)
    {
        errorReason = null;
        // Unlike IsValid, there is no character or extension screening here; failures inside
        // GetFullPath land in the catch below.
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(rootPath))
        {
            errorReason = "Path or root is empty";
            return false;
        }

        // Checked on the raw string for the same reason as in IsValidCore: GetFullPath would fold
        // the ".." away.
        if (HasTraversalSegment(filePath))
        {
            errorReason = "Path traversal detected";
            return false;
        }

        try
        {
            string fullFile = Path.GetFullPath(filePath);
            string fullRoot = Path.GetFullPath(rootPath);
            // The trailing separator stops sibling-folder prefix matches: root "C:\Music" must not
            // accept "C:\MusicOld\a.mp3". The root itself, "C:\Music", is not under "C:\Music\"
            // either.
            if (!fullRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullRoot += Path.DirectorySeparatorChar;
            if (!fullFile.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            {
                errorReason = "Path is outside configured root";
                return false;
            }
        }
        catch
        {
            errorReason = "Invalid path format";
            return false;
        }

        return true;
    }
}

/*
 * Extracts an embedded native library into a folder named after its version and accepts it only if
 * its SHA-256 matches a pin and a trust callback approves it. Prepare reuses an existing matching
 * file. Otherwise it writes the resource to a unique temp file, checks hash and trust there, moves
 * it into place and checks both again. SpoutNativePin supplies the expected version, hash and
 * signing policy. Prepare catches exceptions from extraction and reports the outcome as a
 * SpoutNativePreparation holding either a path or a failure message.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ZalreRio.Shell.Spout;

/// <summary>
/// Version becomes a folder name, and Sha256 is compared after NormalizeHex, so case and separators
/// do not matter.
/// </summary>
internal sealed class SpoutNativePin
{
    public string Version { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string? SignerThumbprintSha256 { get; set; }
    public string? Source { get; set; }
    /// <summary>
    /// An unsigned library can pass only when this is set and the caller also allows unsigned
    /// development.
    /// </summary>
    public bool DevelopmentOnly { get; set; }
}

/// <summary>
/// Built only through Succeeded or Failed, so Path is non-null exactly when Success is true.
/// </summary>
internal sealed class SpoutNativePreparation
{
    private SpoutNativePreparation(bool success, string? path, string? failure)
    {
        Success = success;
        Path = path;
        Failure = failure;
    }

    public bool Success { get; }
    public string? Path { get; }
    public string? Failure { get; }

    public static SpoutNativePreparation Succeeded(string path)
        => new(true, path, null);

    public static SpoutNativePreparation Failed(string failure)
        => new(false, null, failure);
}

internal static class SpoutNativeDependency
{
    internal static SpoutNativePreparation Prepare(
        System.Func<Stream> openResource,
        string nativeRoot,
        SpoutNativePin pin,
        bool allowUnsignedDevelopment,
        System.Func<string, SpoutNativeTrust> evaluateTrust)
    {
        if (openResource is null)
            return SpoutNativePreparation.Failed("embedded native resource is unavailable");
        if (pin is null || string.IsNullOrWhiteSpace(pin.Version)
            || string.IsNullOrWhiteSpace(pin.Sha256))
            return SpoutNativePreparation.Failed("native dependency pin is incomplete");
        // A version containing invalid file name characters or ".." is refused, so it stays a
        // single folder name under nativeRoot.
        if (pin.Version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || pin.Version.Contains("..", StringComparison.Ordinal))
            return SpoutNativePreparation.Failed("native dependency version is not a safe path segment");

        string versionDirectory = Path.Combine(nativeRoot, pin.Version);
        string finalPath = Path.Combine(versionDirectory, "mbxspout.dll");
        string? temporaryPath = null;
        try
        {
            Directory.CreateDirectory(versionDirectory);
            // A file already matching the pin is reused without rewriting but still goes through
            // the trust check.
            if (HashMatches(finalPath, pin.Sha256))
                return Trust(finalPath, pin, allowUnsignedDevelopment, evaluateTrust);

            // The GUID name together with CreateNew gives each call its own file, and CreateNew
            // throws rather than overwrite an existing file.
            temporaryPath = Path.Combine(
                versionDirectory, $"mbxspout.{Guid.NewGuid():N}.tmp");
            using (Stream resource = openResource())
            using (FileStream output = new(
                temporaryPath, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 81920, FileOptions.WriteThrough))
            {
                resource.CopyTo(output);
                // Flush(true) forces the bytes to disk before they are hashed and moved.
                output.Flush(true);
            }
            if (!HashMatches(temporaryPath, pin.Sha256))
                return SpoutNativePreparation.Failed(
                    "embedded mbxspout.dll hash does not match its pin");
            SpoutNativePreparation trusted = Trust(
                temporaryPath, pin, allowUnsignedDevelopment, evaluateTrust);
            if (!trusted.Success) return trusted;

            // If the delete or move throws, for example because another process already placed
            // identical bytes, the error is ignored when the final file matches the pin.
            try
            {
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Move(temporaryPath, finalPath);
            }
            catch when (HashMatches(finalPath, pin.Sha256)) { }
            // Cleared so the finally block skips deletion after the move, since the file now sits
            // at finalPath.
            temporaryPath = null;
            if (!HashMatches(finalPath, pin.Sha256))
                return SpoutNativePreparation.Failed(
                    "extracted mbxspout.dll hash does not match its pin");
            return Trust(finalPath, pin, allowUnsignedDevelopment, evaluateTrust);
        }
        catch (Exception ex)
        {
            return SpoutNativePreparation.Failed(
                "native dependency extraction failed: " + ex.Message);
        }
        finally
        {
            if (temporaryPath is not null)
            {
                try { File.Delete(temporaryPath); } catch { }
            }
        }
    }

    private static SpoutNativePreparation Trust(
        string path,
        SpoutNativePin pin,
        bool allowUnsignedDevelopment,
        System.Func<string, SpoutNativeTrust> evaluateTrust)
    {
        SpoutNativeTrust trust = evaluateTrust(path);
        // Verified succeeds only when the pin names a signer thumbprint, and Unsigned needs both
        // the caller flag and DevelopmentOnly; anything else fails, so an unsigned file with
        // DevelopmentOnly false yields "trust check refused unsigned bytes".
        if (trust == SpoutNativeTrust.Verified && !string.IsNullOrWhiteSpace(pin.SignerThumbprintSha256))
            return SpoutNativePreparation.Succeeded(path);
        if (trust == SpoutNativeTrust.Unsigned && allowUnsignedDevelopment && pin.DevelopmentOnly)
            return SpoutNativePreparation.Succeeded(path);
        string failure = trust == SpoutNativeTrust.Unsigned ? "unsigned" : trust.ToString();
        return SpoutNativePreparation.Failed(
            "mbxspout.dll trust check refused " + failure + " bytes");
    }

    private static bool HashMatches(string path, string expected)
    {
        // A missing file or any read error counts as a mismatch instead of throwing.
        try
        {
            if (!File.Exists(path)) return false;
            using FileStream stream = new(
                path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // The digest becomes uppercase hex without dashes so it can be compared ordinally with
            // the normalised pin.
            string actual = NormalizeHex(
                BitConverter.ToString(SHA256.Create().ComputeHash(stream)).Replace("-", ""));
            return string.Equals(actual, NormalizeHex(expected), StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps only hex digits and uppercases them, so "ab-CD 12" becomes "ABCD12"; null or empty
    /// input gives an empty string.
    /// </summary>
    internal static string NormalizeHex(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        char[] buffer = new char[value.Length];
        int count = 0;
        foreach (char c in value)
            if ((c >= '0' && c <= '9')
                || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))
                buffer[count++] = char.ToUpperInvariant(c);
        return new string(buffer, 0, count);
    }
}

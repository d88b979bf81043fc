using System;
using System.Security.Cryptography;
using System.Text;

namespace PRIVIVIK.Cast;

// The receiver keys a loaded item by the ContentId it was given, so the content id is a digest of the file URL. Every caller that names an item to the receiver must produce the id with this one function, so that the same URL always yields the same id.
public static class CastUrlHash {
    public static string Of(string fileUrl) {
        // A null or empty URL maps to an empty id, not a digest.
        if (string.IsNullOrEmpty(fileUrl)) return "";
        using var sha = SHA1.Create();
        byte[] d = sha.ComputeHash(Encoding.UTF8.GetBytes(fileUrl));
        // Keeps the first 16 of SHA-1's 20 bytes. Base64 gives 24 characters ending "==", and
        // trimming leaves 22 URL-safe ones.
        var b = new byte[16];
        Array.Copy(d, b, 16);
        return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}

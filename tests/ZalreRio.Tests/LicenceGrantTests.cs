/*
 * Feeds empty, malformed, oversized and unsigned licence blobs to LicenceGrant.TryVerify and
 * checks the refusal reason returned for each.
 */
using System.Text;
using ZalreRio.Core;
using Xunit;

namespace ZalreRio.Tests;

// The licence check stays in force: no key is made here, so every blob is refused, each for its own reason.
public class LicenceGrantTests
{
    /// <summary>
    /// Encodes text as base64url without padding: trailing '=' is trimmed, '+' becomes '-' and '/'
    /// becomes '_'.
    /// </summary>
    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Asserts that the blob is refused with a null grant, then returns the reason text for the
    /// caller to compare.
    /// </summary>
    static string Why(string blob)
    {
        Assert.False(LicenceGrant.TryVerify(blob, GrantSigningKeys.Current, DateTime.UtcNow, out var grant, out var why));
        Assert.Null(grant);
        return why;
    }

    [Fact]
    public void MalformedAndTamperedBlobsAreRefused()
    {
        const string payload = "{\"publisher\":\"p\",\"class\":\"pro\",\"keyId\":\"k1\",\"expiry\":\"2099-01-01T00:00:00Z\"}";
        Assert.Equal("empty", Why(""));
        Assert.Equal("malformed", Why("no-dot"));
        Assert.Equal("malformed", Why(B64(payload) + ".!!!"));
        // One character over MaxBlobLength; only the start of the reason is checked.
        Assert.StartsWith("oversized", Why(new string('a', LicenceGrant.MaxBlobLength + 1)));
        // The payload has no keyId, so the blob is refused before any signature check.
        Assert.Equal("no keyId", Why(B64("{\"publisher\":\"p\",\"class\":\"pro\",\"expiry\":\"2099-01-01\"}") + "." + B64("sig")));
        // A well-formed blob names keyId k1, which the current key set does not hold, so the
        // reason quotes that id.
        Assert.Equal("unknown keyId 'k1'", Why(B64(payload) + "." + B64("forged signature")));
    }
}

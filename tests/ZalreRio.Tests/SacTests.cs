/*
 * Checks SacGate.Evaluate against headers signed by SacPushRules.HeaderFor with a fixed 32-byte
 * secret, one JSON body and the cast-status route. Each test builds a new SacNonceBook, which
 * records used nonces so that a second use of the same header is refused. The last test checks the
 * static rules that turn a decision into a refusal: a local caller is not held to an invalid
 * signature, and the open-settings route has its own outcomes.
 */
using System.Text;
using PRIVIVIK;
using ZalreRio.Core;
using ZalreRio.REST;
using Xunit;

namespace ZalreRio.Tests;

// The SAC gate as the plugin joins it: a header signed by SacPushRules is checked by SacGate over SacMac and SacNonceBook.
public class SacTests
{
    static readonly byte[] Secret = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
    static readonly byte[] Body = Encoding.UTF8.GetBytes("{\"state\":\"playing\"}");
    const string Path = SacGate.CastStatusRoute;

    /// <summary>
    /// The nonce is minted at the given time, so passing an earlier time yields a stale header.
    /// </summary>
    static string Signed(DateTimeOffset at) => SacPushRules.HeaderFor(Secret, SacNonce.MintAt(at), "POST", Path, Body);

    [Fact]
    public void SignedRequestPassesOnceAndItsReplayIsRefused()
    {
        var now = DateTimeOffset.UtcNow;
        var book = new SacNonceBook();
        string header = Signed(now);

        Assert.Equal(SacDecision.Valid, SacGate.Evaluate(header, "POST", Path, Body, Secret, book, now));
        // The identical header against the same book finds its nonce already recorded, so the
        // second decision is Invalid.
        Assert.Equal(SacDecision.Invalid, SacGate.Evaluate(header, "POST", Path, Body, Secret, book, now));
    }

    [Fact]
    public void TamperedStaleUnsignedOrUnpairedRequestsAreRefused()
    {
        var now = DateTimeOffset.UtcNow;
        var book = new SacNonceBook();
        byte[] otherBody = Encoding.UTF8.GetBytes("{\"state\":\"stopped\"}");

        // Each case changes one thing from a valid request: the body, the path, or a nonce minted
        // five minutes before now; all three come back Invalid.
        Assert.Equal(SacDecision.Invalid, SacGate.Evaluate(Signed(now), "POST", Path, otherBody, Secret, book, now));
        Assert.Equal(SacDecision.Invalid, SacGate.Evaluate(Signed(now), "POST", "/app/exit", Body, Secret, book, now));
        Assert.Equal(SacDecision.Invalid, SacGate.Evaluate(Signed(now.AddMinutes(-5)), "POST", Path, Body, Secret, book, now));
        // A header without a separator is Invalid, a missing header is Required, and a missing
        // secret is NotPaired even for a well-signed header.
        Assert.Equal(SacDecision.Invalid, SacGate.Evaluate("no-separator", "POST", Path, Body, Secret, book, now));
        Assert.Equal(SacDecision.Required, SacGate.Evaluate(null, "POST", Path, Body, Secret, book, now));
        Assert.Equal(SacDecision.NotPaired, SacGate.Evaluate(Signed(now), "POST", Path, Body, null, book, now));
    }

    [Fact]
    public void OnlyARemoteCallerIsHeldToTheSignature()
    {
        // The same Invalid decision refuses a remote caller but not a local one.
        Assert.True(SacGate.MustRefuse(isLocal: false, headerPresented: true, SacDecision.Invalid));
        Assert.False(SacGate.MustRefuse(isLocal: true, headerPresented: true, SacDecision.Invalid));
        Assert.Equal(SacGate.OpenSettingsOutcome.SacRequired,
            SacGate.EvaluateOpenSettings(isLocal: false, disableOpenSettings: false, headerPresented: false, SacDecision.Required));
        Assert.Equal(SacGate.OpenSettingsOutcome.Disabled,
            SacGate.EvaluateOpenSettings(isLocal: true, disableOpenSettings: true, headerPresented: false, SacDecision.Required));
    }
}

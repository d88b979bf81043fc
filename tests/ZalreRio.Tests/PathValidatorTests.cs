/*
 * Checks fixed cases for the extension and codec classes from PathValidator and
 * TranscodeEligibility. Extension checks ignore case: ".FLAC" and ".MP4" match the same way as
 * lower case.
 */
using PRIVIVIK;
using Xunit;

namespace ZalreRio.Tests;

// PathValidator and TranscodeEligibility read their tables from the MediaTypes registry.
public class PathValidatorTests
{
    [Fact]
    public void AudioVideoAndTranscodeClassesComeFromTheRegistry()
    {
        Assert.True(PathValidator.CanAnalyze("C:\\Music\\a.FLAC"));
        Assert.False(PathValidator.CanAnalyze("C:\\Music\\a.mqa"));   // audio, but not analyzable
        Assert.False(PathValidator.CanAnalyze("C:\\Films\\a.mkv"));
        // Monkey's Audio (.ape) needs a transcode, while MP3 does not.
        Assert.True(PathValidator.NeedsTranscode("C:\\Music\\a.ape"));
        Assert.False(PathValidator.NeedsTranscode("C:\\Music\\a.mp3"));
        Assert.True(PathValidator.IsVideo("C:\\Films\\a.MP4"));
        // .m4a is not counted as video even though .MP4 is.
        Assert.False(PathValidator.IsVideo("C:\\Music\\a.m4a"));
        Assert.Contains(".png", PathValidator.ImageExtensions);
        // PdfExtensions holds exactly one entry.
        Assert.Equal(new[] { ".pdf" }, PathValidator.PdfExtensions);
    }

    [Fact]
    public void CodecWordsNeedTranscodeOnlyForCodecsAPlayerCannotTake()
    {
        Assert.True(TranscodeEligibility.NeedsByCodec("Monkey's Audio"));
        Assert.True(TranscodeEligibility.NeedsByCodec("ALAC"));
        Assert.False(TranscodeEligibility.NeedsByCodec("FLAC"));
        Assert.False(TranscodeEligibility.NeedsByCodec("MP3"));
        // Both an empty and a null codec word return false instead of throwing.
        Assert.False(TranscodeEligibility.NeedsByCodec(""));
        Assert.False(TranscodeEligibility.NeedsByCodec(null));
    }
}

using StbTrueTypeSharp;
using Xunit;

namespace CustomSong.Tests;

/// <summary>Fonts from the machine (Debian's fonts-dejavu-core): Sans has Hebrew, Mono lacks it.</summary>
public class FontMergeTests
{
    private const string Fonts = "/usr/share/fonts/truetype/dejavu/";
    private static readonly byte[] Mono = File.ReadAllBytes(Fonts + "DejaVuSansMono.ttf");
    private static readonly byte[] Sans = File.ReadAllBytes(Fonts + "DejaVuSans.ttf");

    private static unsafe int Advance(StbTrueType.stbtt_fontinfo font, int code)
    {
        int advance, bearing;
        StbTrueType.stbtt_GetCodepointHMetrics(font, code, &advance, &bearing);
        return advance;
    }

    [Fact]
    public void AddsAMissingGlyphAndKeepsAnExistingOne()
    {
        StbTrueType.stbtt_fontinfo mono = StbTrueType.CreateFont(Mono, 0);
        StbTrueType.stbtt_fontinfo sans = StbTrueType.CreateFont(Sans, 0);
        Assert.Equal(0, StbTrueType.stbtt_FindGlyphIndex(mono, 'ש'));

        StbTrueType.stbtt_fontinfo merged = StbTrueType.CreateFont(FontMerge.Append(Mono, Sans), 0);

        Assert.NotEqual(0, StbTrueType.stbtt_FindGlyphIndex(merged, 'ש'));
        Assert.Equal(Advance(sans, 'ש'), Advance(merged, 'ש'));
        Assert.NotEqual(Advance(sans, 'A'), Advance(mono, 'A'));
        Assert.Equal(Advance(mono, 'A'), Advance(merged, 'A'));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AMalformedFontGivesNull(bool baseCut)
    {
        Assert.Null(baseCut ? FontMerge.Append(Mono[..4096], Sans) : FontMerge.Append(Mono, Sans[..4096]));
    }
}

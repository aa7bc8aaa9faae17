using System.Buffers.Binary;
using System.Text;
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

    private static unsafe string Shape(StbTrueType.stbtt_fontinfo font, int code)
    {
        StbTrueType.stbtt_vertex* vertices;
        int count = StbTrueType.stbtt_GetCodepointShape(font, code, &vertices);
        StringBuilder shape = new StringBuilder();
        for (int i = 0; i < count; i++)
            shape.Append($"{vertices[i].x},{vertices[i].y} ");
        return shape.ToString();
    }

    /// <summary>
    /// Sans under a CJK font's cmap: 30000 characters from U+4E00 on, each run of 5000 on glyphs 1
    /// to 5000 (one format 4 segment a run).
    /// </summary>
    private static byte[] Cjk()
    {
        const int Runs = 6, Run = 5000, Segments = Runs + 1;
        byte[] cmap = new byte[12 + 16 + Segments * 8];
        void U16(int at, int value) => BinaryPrimitives.WriteUInt16BigEndian(cmap.AsSpan(at), (ushort)value);
        U16(2, 1);
        U16(4, 3);
        U16(6, 1);
        U16(10, 12);
        U16(12, 4);
        U16(14, cmap.Length - 12);
        U16(18, Segments * 2);
        for (int i = 0; i < Segments; i++)
        {
            int start = i < Runs ? 0x4E00 + i * Run : 0xFFFF;
            U16(26 + i * 2, i < Runs ? start + Run - 1 : 0xFFFF);
            U16(28 + Segments * 2 + i * 2, start);
            U16(28 + Segments * 4 + i * 2, i < Runs ? 1 - start : 1);
        }
        byte[] font = Sans.ToArray();
        int entry = 12;
        while (Encoding.ASCII.GetString(font, entry, 4) != "cmap")
            entry += 16;
        BinaryPrimitives.WriteUInt32BigEndian(font.AsSpan(entry + 8), (uint)font.Length);
        BinaryPrimitives.WriteUInt32BigEndian(font.AsSpan(entry + 12), (uint)cmap.Length);
        return [.. font, .. cmap];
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
        // װ is a composite of two of Sans's ו.
        Assert.Equal(Shape(sans, 'װ'), Shape(merged, 'װ'));
    }

    [Fact]
    public void ACjkSizedFontIsMappedWhole()
    {
        StbTrueType.stbtt_fontinfo sans = StbTrueType.CreateFont(Sans, 0);
        int shin = StbTrueType.stbtt_FindGlyphIndex(sans, 'ש');

        StbTrueType.stbtt_fontinfo merged = StbTrueType.CreateFont(FontMerge.Append(Mono, Cjk()), 0);

        Assert.Equal(Advance(sans, 'ש'), Advance(merged, 0x4E00 + 5 * 5000 + shin - 1));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AMalformedFontGivesNull(bool baseCut)
    {
        Assert.Null(baseCut ? FontMerge.Append(Mono[..4096], Sans) : FontMerge.Append(Mono, Sans[..4096]));
    }
}

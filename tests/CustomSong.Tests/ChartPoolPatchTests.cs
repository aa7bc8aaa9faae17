/*
 * Checks that ChartPoolPatch.Rewrite refuses, and leaves the code untouched, when any of the three
 * pool instructions is missing or lies too far from the split.
 */
using Xunit;

namespace CustomSong.Tests;

public class ChartPoolPatchTests
{
    private const int Split = 1024;

    /// <summary>
    /// Writes the opcode byte, then the value's four bytes in the machine's byte order.
    /// </summary>
    private static void Put(byte[] code, int at, byte opcode, int value)
    {
        code[at] = opcode;
        BitConverter.GetBytes(value).CopyTo(code, at + 1);
    }

    /// <summary>Offsets from the points ceiling; 0 leaves that pool's instruction out.</summary>
    [Theory]
    [InlineData(0, 64, 128)]
    [InlineData(-32, 0, 128)]
    [InlineData(-32, 64, 0)]
    [InlineData(-600, 64, 128)]
    [InlineData(-32, 64, 4200)]
    public unsafe void RefusesUnlessEveryPoolStandsAroundTheSplit(int notes, int events, int ticks)
    {
        byte[] code = new byte[8192];
        Put(code, Split, 0xBA, 32384);
        if (notes != 0) Put(code, Split + notes, 0xBB, 16384);
        if (events != 0) Put(code, Split + events, 0xBE, 4096);
        if (ticks != 0) Put(code, Split + ticks, 0xB8, 32768);
        byte[] before = (byte[])code.Clone();

        fixed (byte* start = code)
            Assert.False(ChartPoolPatch.Rewrite(start, start + Split));
        // A refused rewrite must leave every byte as it was.
        Assert.Equal(before, code);
    }
}

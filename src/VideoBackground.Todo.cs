namespace CustomSong;

static partial class VideoBackground
{
    /// <summary>Whether the material is the film's.</summary>
    internal static bool Owns(IntPtr material) => default; // TODO(#7)

    /// <summary>The film's position in seconds, negative when unknown.</summary>
    static double Time() => default; // TODO(#7)

    static bool Flag(string getter) => default; // TODO(#7)

    /// <summary>The film's length in seconds.</summary>
    static double Length() => default; // TODO(#7)

    /// <summary>The chart clock in seconds, NaN when it cannot be read.</summary>
    static double ChartClock() => default; // TODO(#7)
}

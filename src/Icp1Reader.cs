/*
 * Parses an ICP1 chart file into notes and events, and can clear the type of some events in an
 * otherwise unchanged copy. TryRead checks the header and the exact file length, then seeds the
 * State from Icp1Writer with the same key and note count. It subtracts each note's keystream
 * offsets and advances the state note by note with the values it recovered. The order of notes
 * therefore matters, and each note depends on the state left by all earlier ones. Events are
 * stored plainly and read directly. FlattenDefaultSpeeds reuses TryRead to locate the event
 * records in the file.
 */
using System;
using System.Collections.Generic;

namespace CustomSong;

// A chart parsed from the game's native ICP1 form.
internal sealed class Icp1Reader
{
    /// <summary>
    /// These sizes must match the private constants in Icp1Writer for files to round-trip.
    /// </summary>
    internal const int HeaderSize = 28;
    internal const int NoteSize = 80;
    internal const int EventSize = 32;

    internal readonly List<Note> Notes = new();
    internal readonly List<Event> Events = new();
    internal float Bpm;
    internal float Meter;

    /// <summary>
    /// Returns false with a reason for a layout problem. No field is checked against the key, so a
    /// true result only means the layout matched.
    /// </summary>
    internal static bool TryRead(byte[] file, string key, out Icp1Reader? chart,
        out string? reason)
    {
        chart = null;
        reason = null;
        if (file == null || file.Length < HeaderSize)
        {
            reason = "the file is too short";
            return false;
        }
        // Byte 2 is compared with NoteSize, the same value Icp1Writer stores there.
        if (file[0] != 'I' || file[1] != 'C' || file[2] != NoteSize || file[3] != '1')
        {
            reason = "it does not start with ICP1";
            return false;
        }
        // Bytes 4 to 7 (version and header size) are not checked.
        int noteStride = U16(file, 8);
        int eventStride = U16(file, 10);
        int noteCount = (int)U32(file, 12);
        int eventCount = (int)U32(file, 16);
        if (noteStride != NoteSize || eventStride != EventSize)
        {
            reason = $"record sizes are {noteStride}/{eventStride}";
            return false;
        }
        // The long products avoid int overflow on huge counts. The length must match exactly, so
        // trailing bytes are rejected.
        if (noteCount < 0 || eventCount < 0
            || HeaderSize + (long)noteCount * NoteSize + (long)eventCount * EventSize != file.Length)
        {
            reason = "the counts do not match the file length";
            return false;
        }
        var result = new Icp1Reader
        {
            Bpm = F32(file, 20),
            Meter = F32(file, 24),
        };
        var state = Icp1Writer.State.Seed(key, noteCount);
        var fractions = new int[8];
        var raw = new int[8];
        var divisors = new int[4];
        for (int i = 0; i < noteCount; i++)
        {
            int at = HeaderSize + i * NoteSize;
            // The subtraction wraps modulo 2^64. For 32-bit fields the int cast below keeps only
            // the low 32 bits, which still equal the stored value minus the keystream.
            long id = (long)(U64(file, at) - state.Field(i, 0));
            long line = (long)(U64(file, at + 8) - state.Field(i, 1));
            int start = (int)(U32(file, at + 16) - state.Field(i, 2));
            int end = (int)(U32(file, at + 20) - state.Field(i, 3));
            uint sideType = (uint)(U32(file, at + 24) - state.Field(i, 4));
            uint flags = (uint)(U32(file, at + 28) - state.Field(i, 5));
            for (int channel = 0; channel < 4; channel++)
            {
                divisors[channel] = (int)(U32(file, at + 32 + 4 * channel)
                                        - state.Field(i, 6 + channel));
            }
            for (int half = 0; half < 8; half++)
            {
                // The eight halves are stored without masking.
                raw[half] = (int)U32(file, at + 48 + 4 * half);
            }
            var note = new Note
            {
                Id = id,
                Line = line,
                Start = start,
                End = end,
                Side = (int)sideType & 0xFF,
                Type = (int)sideType >>> 8,
                Flags = (int)flags,
            };
            for (int channel = 0; channel < 4; channel++)
            {
                // Each fraction is rebuilt from its stored divisor and its raw halves.
                ScalePair(divisors[channel], raw[2 * channel], raw[2 * channel + 1],
                    out note.Num[channel], out note.Den[channel]);
                fractions[2 * channel] = note.Num[channel];
                fractions[2 * channel + 1] = note.Den[channel];
            }
            result.Notes.Add(note);
            // This must follow each note, in file order, with the same values the writer fed, or
            // every later note decodes wrongly.
            state.AdvanceNote((ulong)id, (ulong)line, start, end, sideType, flags, fractions,
                raw, i);
        }
        int eventBase = HeaderSize + noteCount * NoteSize;
        for (int i = 0; i < eventCount; i++)
        {
            int at = eventBase + i * EventSize;
            // Event records are not masked.
            result.Events.Add(new Event
            {
                Id = (long)U64(file, at),
                Time = (int)U32(file, at + 8),
                Type = (int)U32(file, at + 12),
                Value1 = U64(file, at + 16),
                Value2 = U64(file, at + 24),
            });
        }
        chart = result;
        return true;
    }

    // Clears the type field of every default-number event whose line is not used
    // by any note.
    internal static byte[] FlattenDefaultSpeeds(byte[] file, string key)
    {
        // A file TryRead cannot parse is returned as given.
        if (!TryRead(file, key, out Icp1Reader? chart, out _))
        {
            return file;
        }
        var usedLines = new HashSet<int>();
        foreach (var note in chart!.Notes)
        {
            int line = (int)(uint)(note.Line >>> 32) & 0x1FFFFFFF;
            if (line != 0) usedLines.Add(line);
        }
        var flattened = new List<int>();
        for (int i = 0; i < chart.Events.Count; i++)
        {
            var evt = chart.Events[i];
            if (evt.Type != 5) continue;
            int line = (int)BitConverter.Int32BitsToSingle((int)(uint)evt.Value2);
            if (!usedLines.Contains(line)) flattened.Add(i);
        }
        // The input array is returned when no event is cleared; otherwise only the copy changes.
        if (flattened.Count == 0) return file;
        var result = (byte[])file.Clone();
        int eventBase = HeaderSize + chart.Notes.Count * NoteSize;
        foreach (int index in flattened)
        {
            // The type is a 4-byte little-endian field at byte 12 of each event record; zeroing it
            // sets the type to 0.
            int typeAt = eventBase + index * EventSize + 12;
            result[typeAt] = 0;
            result[typeAt + 1] = 0;
            result[typeAt + 2] = 0;
            result[typeAt + 3] = 0;
        }
        return result;
    }

    // A ratio reduced by its greatest common divisor, with both halves
    // multiplied by the scale.
    private static void ScalePair(int scaleRaw, int numRaw, int denRaw,
        out int num, out int den)
    {
        // Numerator -6 and denominator 4 with scale 2 reduce by 2 to -3/2 and become -6/4.
        long scale = S32(scaleRaw);
        long n = S32(numRaw);
        long d = S32(denRaw);
        long common = Gcd(n, d);
        num = (int)(scale * (n / common));
        den = (int)(scale * (d / common));
    }

    private static long S32(int v)
    {
        return v;
    }

    /// <summary>
    /// Returns 1 when both inputs are 0, so ScalePair never divides by zero.
    /// </summary>
    private static long Gcd(long a, long b)
    {
        a = Math.Abs(a);
        b = Math.Abs(b);
        while (b != 0)
        {
            long t = a % b;
            a = b;
            b = t;
        }
        return a == 0 ? 1 : a;
    }

    /// <summary>
    /// Little-endian, matching Icp1Writer's Put16.
    /// </summary>
    private static int U16(byte[] file, int at) => file[at] | (file[at + 1] << 8);

    private static uint U32(byte[] file, int at)
        => (uint)file[at] | ((uint)file[at + 1] << 8) | ((uint)file[at + 2] << 16)
           | ((uint)file[at + 3] << 24);

    private static ulong U64(byte[] file, int at)
        => U32(file, at) | ((ulong)U32(file, at + 4) << 32);

    private static float F32(byte[] file, int at) => BitConverter.Int32BitsToSingle((int)U32(file, at));

    internal sealed class Note
    {
        internal long Id;
        internal long Line;
        internal int Start;
        internal int End;
        internal int Side;
        internal int Type;
        internal int Flags;
        internal readonly int[] Num = new int[4];
        internal readonly int[] Den = new int[4];
    }

    internal sealed class Event
    {
        internal long Id;
        internal int Time;
        internal int Type;
        internal ulong Value1;
        internal ulong Value2;
        /// <summary>
        /// For type 3 events Icp1Writer stores flags in Value1, so this is only meaningful for
        /// other types.
        /// </summary>
        internal double Number => BitConverter.Int64BitsToDouble((long)Value1);
    }
}

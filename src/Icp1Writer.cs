/*
 * Serializes a TextChart into the ICP1 byte layout: a 28-byte header, then 80-byte note records
 * and 32-byte event records, all little-endian. Build writes each note's ten fields through
 * Masked, which adds a keystream value from State, writes the eight fraction halves as they are
 * and then advances the state. State is also used by Icp1Reader, so the seed, the field formulas
 * and the order of Mix and Record calls decide whether written files can be read. Changing any of
 * them breaks existing files.
 */
using System;

namespace CustomSong;

// Writes charts in the game's native binary form, a little-endian ICP1 container.
//
// Every note field is stored offset by a value drawn from a per-chart 256-bit
// state that is seeded from the chart key and advanced after each note, so a
// reader holding the same key recovers the plain values.
internal static class Icp1Writer
{
    private const int HeaderSize = 28;
    private const int NoteSize = 80;
    private const int EventSize = 32;

    private const ulong M64 = 0xFFFFFFFFFFFFFFFFUL;
    private const uint M32 = 0xFFFFFFFFU;

    internal static byte[] Build(TextChart chart, string key)
    {
        int noteCount = chart.Notes.Count;
        int eventCount = chart.Events.Count;
        // The total size is computed in int, so the counts must keep it under int.MaxValue.
        var file = new byte[HeaderSize + noteCount * NoteSize + eventCount * EventSize];
        file[0] = (byte)'I';
        file[1] = (byte)'C';
        file[2] = NoteSize;
        file[3] = (byte)'1';
        // Version 1 and the header size; Icp1Reader checks neither.
        Put16(file, 4, 1);
        Put16(file, 6, HeaderSize);
        Put16(file, 8, NoteSize);
        Put16(file, 10, EventSize);
        Put32(file, 12, (uint)noteCount);
        Put32(file, 16, (uint)eventCount);
        PutF32(file, 20, chart.Bpm);
        PutF32(file, 24, chart.Meter);

        var state = State.Seed(key, noteCount);
        for (int i = 0; i < noteCount; i++)
        {
            int at = HeaderSize + i * NoteSize;
            TextChart.Note note = chart.Notes[i];
            var plains = note.Plains;
            var fields = new int[10];
            // Field 0 holds the note's position in the chart, which Icp1Reader returns as the
            // note's Id.
            fields[0] = i;
            fields[1] = note.Line;
            fields[2] = note.Start;
            fields[3] = note.End;
            // Track fills the low 8 bits and Type the bits above, which Icp1Reader splits back
            // into Side and Type.
            fields[4] = (note.Type << 8) | note.Track;
            fields[5] = Field5(in note);
            // Each pair's gcd is stored as a divisor: plains 6 and 4 store 2, and 0 and 0 store 1.
            fields[6] = Gcd(plains[0], plains[1]);
            fields[7] = Gcd(plains[2], plains[3]);
            fields[8] = Gcd(plains[4], plains[5]);
            fields[9] = Gcd(plains[6], plains[7]);
            Put64(file, at, Masked(in state, i, 0, (ulong)fields[0], 8));
            Put64(file, at + 8, Masked(in state, i, 1, (ulong)fields[1], 8));
            Put32(file, at + 16, (uint)Masked(in state, i, 2, (ulong)fields[2], 4));
            Put32(file, at + 20, (uint)Masked(in state, i, 3, (ulong)fields[3], 4));
            Put32(file, at + 24, (uint)Masked(in state, i, 4, (ulong)fields[4], 4));
            Put32(file, at + 28, (uint)Masked(in state, i, 5, (ulong)fields[5], 4));
            Put32(file, at + 32, (uint)Masked(in state, i, 6, (ulong)fields[6], 4));
            Put32(file, at + 36, (uint)Masked(in state, i, 7, (ulong)fields[7], 4));
            Put32(file, at + 40, (uint)Masked(in state, i, 8, (ulong)fields[8], 4));
            Put32(file, at + 44, (uint)Masked(in state, i, 9, (ulong)fields[9], 4));
            for (int j = 0; j < 8; j++)
            {
                Put32(file, at + 48 + j * 4, (uint)plains[j]);
            }
            // The state moves on only after all of this note's fields are masked, so each note
            // uses the state left by the one before it.
            state.Advance(fields, plains, i);
        }
        int eventBase = HeaderSize + noteCount * NoteSize;
        for (int i = 0; i < eventCount; i++)
        {
            int at = eventBase + i * EventSize;
            var evt = chart.Events[i];
            // Type 3 events carry their flags in Value1; all others carry their number's double
            // bits. Value2 holds the speed's float bits or 0.
            ulong value1 = evt.Type == 3
                ? (uint)evt.Flags
                : (ulong)BitConverter.DoubleToInt64Bits(evt.Number);
            ulong value2 = (ulong)(evt.HasSpeed
                ? BitConverter.SingleToInt32Bits(evt.Speed)
                : 0L);
            Put64(file, at, (ulong)i);
            Put32(file, at + 8, (uint)evt.TimeMs);
            Put32(file, at + 12, (uint)evt.Type);
            Put64(file, at + 16, value1);
            Put64(file, at + 24, value2);
        }
        return file;
    }

    // The flags word of a note: its explicit flags, else its flick direction or its
    // easing plans.
    private static int Field5(in TextChart.Note note)
    {
        // Explicit flags win, then a type 4 note's flick shifted up 8 bits, then both ease values
        // ORed together.
        if (note.Flags != 0) return note.Flags;
        if (note.Type == 4) return note.Flick << 8;
        return note.LeftEase | note.RightEase;
    }

    private static ulong Masked(in State state, int index, int field, ulong value, int size)
    {
        // For 4-byte fields the key is cut to 32 bits. A carry past bit 31 is later dropped by the
        // uint cast, and 8-byte fields wrap modulo 2^64.
        ulong key = state.Field(index, field);
        if (size == 4) key &= M32;
        return value + key;
    }

    private static int Gcd(int a, int b)
    {
        // Widening to long lets Math.Abs handle int.MinValue without overflow.
        long x = Math.Abs((long)a);
        long y = Math.Abs((long)b);
        while (y != 0L)
        {
            long remainder = x % y;
            x = y;
            y = remainder;
        }
        return (int)(x == 0L ? 1L : x);
    }

    private static void Put16(byte[] file, int at, int value)
    {
        file[at] = (byte)value;
        file[at + 1] = (byte)(value >> 8);
    }

    private static void Put32(byte[] file, int at, uint value)
    {
        for (int i = 0; i < 4; i++) file[at + i] = (byte)(value >> (8 * i));
    }

    private static void PutF32(byte[] file, int at, float value)
    {
        Put32(file, at, (uint)BitConverter.SingleToInt32Bits(value));
    }

    private static void Put64(byte[] file, int at, ulong value)
    {
        for (int i = 0; i < 8; i++) file[at + i] = (byte)(value >> (8 * i));
    }

    // The 256-bit keystream state: four words and a step counter. Each note
    // advances it by three mix steps and a checksum fold.
    internal struct State
    {
        /// <summary>
        /// The four words form the 256-bit state; copying the struct copies its position in the
        /// keystream.
        /// </summary>
        private ulong _a;
        private ulong _b;
        private ulong _c;
        private ulong _d;
        /// <summary>
        /// _count counts every Mix call, including those made while seeding, and selects the Mix
        /// variant.
        /// </summary>
        private uint _count;

        /// <summary>
        /// Mixes in each key character with its position in the high 32 bits, then a final Mix of
        /// the note count and key length. A key of 5 characters leaves _count at 6, so the first
        /// note's three mixes use variants 2, 3 and 0.
        /// </summary>
        internal static State Seed(string key, int noteCount)
        {
            var state = new State
            {
                _a = 14181476777654086739UL + (ulong)noteCount,
                _b = ((ulong)(uint)noteCount << 32) ^ 11400714785074694791UL,
                _c = 15111065706836454660UL,
                _d = 10723151780598845930UL,
                _count = 0
            };
            for (int i = 0; i < key.Length; i++)
            {
                ulong mixed = ((ulong)(uint)i << 32) | (uint)key[i];
                state.Mix(mixed, mixed + (ulong)noteCount, 1UL ^ mixed);
            }
            state.Mix((uint)noteCount, 1UL, (ulong)key.Length);
            return state;
        }

        // The keystream value for one field of one note.
        internal ulong Field(int index, int field)
        {
            // Fields 0, 4 and 8 use case 0; 1, 5 and 9 use case 1; 2 and 6 use case 2; 3 and 7 use
            // the last case.
            ulong id = ((ulong)(uint)index << 32) | (uint)field;
            switch (field & 3)
            {
                case 0:
                    // C# ranks + and - above ^, so this is _d ^ (Rol(...) + _a); regrouping it
                    // would change every stored value. The same holds in the other cases.
                    return _d ^ Rol(_c ^ id, 11) + _a;
                case 1:
                    return _a ^ _b - Rol(id + _d, 17);
                case 2:
                    return _b ^ _c + Rol(_a ^ id, 29);
                default:
                    return _d ^ Rol(id + _b + _c, 37);
            }
        }

        internal void Advance(int[] fields, int[] plains, int index)
        {
            // The writer passes plains as both fractions and raw, since its fractions are the
            // plain halves; Icp1Reader passes its rebuilt fractions and the stored halves.
            AdvanceNote(
                (uint)fields[0], (ulong)fields[1], fields[2], fields[3],
                (uint)fields[4], (uint)fields[5], plains, plains, index);
        }

        internal void AdvanceNote(ulong id, ulong line, int start, int end,
            uint sideType, uint flags, int[] fractions, int[] raw, int index)
        {
            // Three Mix calls and a Record run for each note, so _count advances by 3 per note.
            Mix(id, line, ((ulong)(uint)end << 32) | (uint)start);
            Mix(sideType, flags, Pack(fractions[1], fractions[0]));
            Mix(
                Pack(fractions[3], fractions[2]), Pack(fractions[5], fractions[4]),
                Pack(fractions[7], fractions[6]));
            Record(index, id, Gcd(raw[0], raw[1]), Gcd(raw[2], raw[3]),
                Gcd(raw[4], raw[5]), Gcd(raw[6], raw[7]));
        }

        /// <summary>
        /// Pack(fractions[1], fractions[0]) puts the numerator in the low word and the denominator
        /// in the high word.
        /// </summary>
        private static ulong Pack(int high, int low) => ((uint)low) | ((ulong)(uint)high << 32);

        // One mix step of the keystream; the step counter picks which word leads.
        private void Mix(ulong first, ulong second, ulong third)
        {
            // The low two bits of _count rotate which word leads the step.
            switch (_count & 3U)
            {
                case 0:
                    _a += Rol(_d, 7) + first;
                    _b ^= Rol(_a + second, 13);
                    third ^= _b;
                    _c -= third;
                    _d = Rol(_c + _d, 27) ^ _a;
                    break;
                case 1:
                    _b += Rol(_a, 9) + third;
                    _c ^= Rol(_b + first, 19);
                    second ^= _c;
                    _d -= second;
                    _a = Rol(_d + _a, 31) ^ _b;
                    break;
                case 2:
                    _c += Rol(_b, 15) + second;
                    _d ^= Rol(_c + third, 23);
                    first ^= _d;
                    _a -= first;
                    _b = Rol(_b + _a, 39) ^ _c;
                    break;
                default:
                    _d += Rol(_c, 21) + first;
                    _a ^= Rol(_d + second, 29);
                    _b -= _a ^ third;
                    _c = Rol(_c + _b, 43) ^ _d;
                    break;
            }
            _count++;
        }

        // The checksum folded into the state after each note.
        private void Record(int index, ulong field0, int g0, int g1, int g2, int g3)
        {
            // The index is repeated in both 32-bit halves.
            ulong position = ((uint)index) | ((ulong)(uint)index << 32);
            // Parsed as (_a + Rol(_b, 9)) ^ (_d + Rol(_c, 23)), because + binds tighter than ^.
            ulong mix = position + (_a + Rol(_b, 9) ^ _d + Rol(_c, 23));
            ulong low = (mix ^ (mix >> 32)) & M32;
            // Each gcd enters minus 1, so a divisor of 1 contributes 0 before the state bytes are
            // mixed in.
            ulong high = (ulong)(g3 - 1) ^ (low >> 24);
            ulong middle = Rol((ulong)(g2 - 1) ^ ((low >> 16) & 0xFF), 29) ^ Rol(high, 47);
            ulong sum = (ulong)(g0 - 1) ^ (low & 0xFF)
                ^ Rol((ulong)(g1 - 1) ^ ((low >> 8) & 0xFF), 13) ^ middle;
            // Folds field 0, the index and both halves of the sum into one 32-bit word, which is
            // repeated in both halves below.
            ulong folded = (uint)((int)(uint)field0 ^ index ^ (int)(uint)sum
                ^ (int)(uint)(sum >> 32) ^ (int)(uint)(field0 >> 32));
            ulong word = folded | (folded << 32);
            _a ^= word;
            _b += Rol(word, 17);
            _c -= Rol(word, 31);
            _d ^= Rol(word, 47);
        }

        /// <summary>
        /// bits must lie between 1 and 63; every call here passes a constant in that range.
        /// </summary>
        private static ulong Rol(ulong value, int bits)
            => (value << bits) | (value >> (64 - bits));
    }
}

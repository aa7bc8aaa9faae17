/*
 * Reads a chart's binary carrier through Icp1Reader and turns its records into scene directives
 * for the chart named by seed. Type-3 notes carrying a container magic become one Entry each via
 * Container, other notes contribute timing-group and sky-group assignments, and type-0 or type-5
 * events become group speed changes. Everything is collected first and handed to
 * SceneDirectives.Publish in one call at the end, so a failure at any earlier step publishes
 * nothing.
 */
using System;
using System.Collections.Generic;

namespace CustomSong;

/// <summary>
/// What a chart's binary carrier records of its directives, published to the scene.
/// A malformed carrier publishes nothing.
/// </summary>
static partial class BinaryReadback
{
    const int TrackMoveMagic = 0x54524B; // 'TRK'
    const int ShowTextMagic = 0x545854; // 'TXT'
    const int AudioOffsetMagic = 0x414F46; // 'AOF'
    const int SceneControlMagic = 0x53434E; // 'SCN'
    const int SetColorMagic = 0x434F4C; // 'COL'
    /// <summary>
    /// Sub-modes, read from the low byte of a scene-control note's Flags.
    /// </summary>
    const int TrackDisplayMode = 1;
    const int HideGroupMode = 2;

    // Bits 31 and 30 of a note's track are flags; the rest is the group id.
    const uint TimingGroupNoInput = 0x8000_0000u;
    const uint TimingGroupNoClip = 0x4000_0000u;
    /// <summary>
    /// Keeps bits 0 to 28 only, so bit 29 of the track word is dropped from the group id.
    /// </summary>
    const uint TimingGroupMask = 0x1FFFFFFFu;

    const int NoteStride = 128;
    const int NoteLine = 8;
    const int NoteType = 20;

    internal static void Publish(IntPtr tuple, string seed, byte[] file)
    {
        try {
            // Runs before the carrier is parsed, so lines are normalized even when nothing is
            // published.
            NormalizeLines(tuple, seed);

            if (!Icp1Reader.TryRead(file, seed, out var icp1, out var reason))
                return;

            var entries = new List<SceneDirectives.Entry>();
            var groups = new Dictionary<long, int>();
            var skyGroups = new Dictionary<long, long>();
            int decays = 0;
            foreach (var note in icp1.Notes) {
                // The magic sits in bits 8 to 31 of Flags; for example Flags = (TrackMoveMagic <<
                // 8) | 2 yields TrackMoveMagic, with 2 left in the low byte as the move's mode.
                int magic = note.Type == 3 ? note.Flags >> 8 & 0xFF_FFFF : 0;
                if (magic != 0) {
                    var container = Container(magic, note);
                    if (container.HasValue)
                        entries.Add(container.Value);
                } else if (note.Type != 3) {
                    // The unsigned shift takes the upper 32 bits of Line as the track word.
                    uint track = (uint)(note.Line >>> 32);
                    // The flags are repacked into an int: no-input goes to the sign bit and
                    // no-clip stays at bit 30; for example 0x8000_0005 becomes group 5 with
                    // int.MinValue set.
                    if (track != 0)
                        groups[note.Id] = (int)(track & TimingGroupMask)
                            | ((track & TimingGroupNoInput) != 0 ? int.MinValue : 0)
                            | ((track & TimingGroupNoClip) != 0 ? 0x4000_0000 : 0);
                    if (note.Type == 5) {
                        // Type-5 notes record the low 32 bits of Line against the note id.
                        skyGroups[note.Id] = note.Line & 0xFFFF_FFFFL;
                        if ((note.Flags & 0x8000) != 0)
                            decays++;
                    }
                }
            }
            foreach (var evt in icp1.Events) {
                if (evt.Type is 0 or 5) {
                    double scale = evt.Number;
                    // Non-finite scales are dropped rather than cast to float.
                    if (double.IsNaN(scale) || double.IsInfinity(scale))
                        continue;
                    // Type 0 always targets group 0; type 5 reads Value2's bits as a float and
                    // truncates it, so bits 0x40400000 (3.0f) give group 3.
                    int group = evt.Type == 5 ? (int)BitConverter.Int32BitsToSingle((int)(uint)evt.Value2) : 0;
                    entries.Add(new SceneDirectives.Entry {
                        Kind = SceneDirectives.Kind.GroupSpeed,
                        Time = evt.Time,
                        Group = group,
                        X = (float)scale,
                    });
                }
            }
            // Sky groups alone never cause a publish.
            if (entries.Count == 0 && groups.Count == 0)
                return;

            SceneDirectives.Publish(seed, entries, groups, skyGroups,
                new List<SceneDirectives.SkyVisual>(), null);
        } catch (Exception) {
        }
    }

    static SceneDirectives.Entry? Container(int magic, Icp1Reader.Note note)
    {
        switch (magic) {
        case AudioOffsetMagic:
            // The offset is the low 32 bits of Line, placed at time 0 rather than at the note's
            // start.
            return new SceneDirectives.Entry {
                Kind = SceneDirectives.Kind.AudioOffset,
                Time = 0,
                Value = (int)note.Line,
            };
        case SceneControlMagic: {
            // Sub-values other than the two modes fall through to the null below, and the note
            // adds nothing.
            int sub = note.Flags & 0xFF;
            if (sub == TrackDisplayMode)
                return new SceneDirectives.Entry {
                    Kind = SceneDirectives.Kind.TrackDisplay,
                    Time = note.Start,
                    Group = (int)(uint)note.Line,
                    Value = note.End,
                    Mode = note.Num[0],
                };
            if (sub == HideGroupMode)
                return new SceneDirectives.Entry {
                    Kind = SceneDirectives.Kind.HideGroup,
                    Time = note.Start,
                    Group = (int)(uint)note.Line,
                    Value = note.End,
                };
            return null;
        }
        case SetColorMagic:
            return new SceneDirectives.Entry {
                Kind = SceneDirectives.Kind.SetColor,
                Time = note.Start,
                Group = note.Line & 0xFFFF_FFFFL,
                Rgba = (uint)note.End,
                EdgeGlow = note.Num[0] != 0,
            };
        // Position and Xoz are stored in millionths; Yoz and Xoy are signed thousandths in Line's
        // low and high halves, so Num[0] = 1500000 gives X = 1.5 and a low half of 0xFFFFFC18
        // gives Yoz = -1.0.
        case TrackMoveMagic:
            return new SceneDirectives.Entry {
                Kind = SceneDirectives.Kind.TrackMove,
                Time = note.Start,
                X = note.Num[0] / 1_000_000f, Y = note.Num[1] / 1_000_000f, Z = note.Num[2] / 1_000_000f,
                Xoz = note.Num[3] / 1_000_000f,
                Yoz = (int)(uint)note.Line / 1000f,
                Xoy = (int)((uint)(note.Line >> 32)) / 1000f,
                Mode = note.Flags & 0xFF,
                Duration = note.End - note.Start,
            };
        case ShowTextMagic:
            return new SceneDirectives.Entry {
                Kind = SceneDirectives.Kind.ShowText,
                Time = note.Start,
                Value = (int)note.Line,
                Size = note.Den[0] != 0 ? note.Num[0] / note.Den[0] : 0,
            };
        default:
            // Unrecognised magics are ignored.
            return null;
        }
    }
}

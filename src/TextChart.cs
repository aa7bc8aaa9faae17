/*
 * Turns a chart file's bytes into the encoded form the game reads, plus scene directives published
 * alongside it. Encoded sniffs the bytes: JSON goes through TryParseJson, a text file whose first
 * live row opens with `chart(` goes through TryParse, and anything else is returned untouched.
 * Both parsers fill one TextChart's notes, events, directives, sky visuals and lyrics, then sort
 * notes with Order, renumber skyarea lines with RenumberSkyGroups and add a base speed with
 * EnsureSpeed. Encoded then moves zero-length skyareas to the no-input list, bounds fractions,
 * builds the encoded chart through Icp1Writer, links the no-input visuals with JoinVisuals and
 * hands groups, sky lines and visuals to SceneDirectives.Publish.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CustomSong;

/// <summary>
/// A chart written without an editor: a plain text file with one command per row,
/// or the editor's JSON export. Both are read into the same notes, events and
/// scene directives, and a row that breaks a rule is reported with the rule it broke.
/// </summary>
internal sealed class TextChart
{
    /// <summary>
    /// Note type codes stored in Note.Type; TypeSkyArea is the one that gets ease bits, seam lines
    /// and no-input handling throughout this class.
    /// </summary>
    private const int TypeTap = 1;
    private const int TypeHold = 2;
    private const int TypeFlick = 4;
    private const int TypeSkyArea = 5;
    /// <summary>
    /// Bits OR'd into Note.Flags: BombFlag marks a row written as `bomb`, SkyNoteFlag marks the
    /// judged tap that stands behind each `skynote` row.
    /// </summary>
    private const int BombFlag = 0x8000;
    private const int SkyNoteFlag = 0x10000;
    /// <summary>
    /// How far, in ms, a candidate's start may sit from a visual's end and still be joined by
    /// JoinVisuals; 1000–1500 joins a visual starting at 1502 but not one at 1503.
    /// </summary>
    private const int JoinToleranceMs = 2;
    /// <summary>
    /// Used twice: a skyarea lasting at most this many ms is moved to NoInput, and in TryParse a
    /// skyarea starting within this many ms of the previous one's end stays on the same seam line.
    /// </summary>
    private const int ZeroPointSkyAreaMs = 2;
    /// <summary>
    /// The largest value a three-byte signed integer holds (2^23 − 1); Bound scales any reduced
    /// fraction whose numerator or denominator exceeds it.
    /// </summary>
    private const int FractionCeiling = 8388607;
    /// <summary>
    /// High bits OR'd with a list index to form visual Ids, keeping visuals built from no-input
    /// areas and visuals built from sky notes in separate id ranges while the index stays below
    /// these bits.
    /// </summary>
    private const long BackgroundIdBase = 0x4000000000000000L;
    private const long SkyNoteIdBase = 0x2000000000000000L;

    /// <summary>Beats per minute, and the beats to a measure.</summary>
    internal float Bpm = 120f;
    /// <summary>
    /// Both are overwritten by the `chart(` row or the JSON `bpm` and `meter` fields; TryParse
    /// refuses a file without that row, so the defaults survive only for JSON that omits the
    /// fields.
    /// </summary>
    internal float Meter = 4f;

    /// <summary>
    /// Judged notes; after Order they are sorted by start time and this order is the one Encoded
    /// keys its group maps by.
    /// </summary>
    internal readonly List<Note> Notes = new List<Note>();
    /// <summary>
    /// TryParse writes type 0 for speed rows, 1 or 2 for bpm changes depending on the mode
    /// argument, and 3 for lane toggles; JSON events keep whatever type they carry.
    /// </summary>
    internal readonly List<Event> Events = new List<Event>();

    /// <summary>Areas hidden inside a group: drawn, and never judged.</summary>
    internal readonly List<Note> NoInput = new List<Note>();

    /// <summary>Authored sky notes, in chart coordinates.</summary>
    internal readonly List<SceneDirectives.SkyVisual> SkyNotes = new List<SceneDirectives.SkyVisual>();
    /// <summary>
    /// Lyric lines from `text(` rows; FinishLyrics sorts them and settles every end time before
    /// they are published.
    /// </summary>
    internal readonly List<SceneDirectives.Text> Lyrics = new List<SceneDirectives.Text>();
    /// <summary>
    /// Scene commands with their times; Encoded appends a group-0 speed entry for each numbered
    /// type-0 event before publishing them all.
    /// </summary>
    internal readonly List<SceneDirectives.Entry> Directives = new List<SceneDirectives.Entry>();

    /// <summary>
    /// An ease number from the chart indexes one of these tables to pick a single bit; left and
    /// right tables share no bits, and an index outside 0..2 yields 0 through EaseBits.
    /// </summary>
    private static readonly int[] LeftEaseBits = { 4, 8, 16 };
    private static readonly int[] RightEaseBits = { 32, 64, 128 };

    /// <summary>
    /// One timed chart event; HasNumber and HasSpeed record whether Number and Speed were given,
    /// since zero is a legal value for both.
    /// </summary>
    internal struct Event
    {
        internal int Type;
        internal int TimeMs;
        /// <summary>
        /// A speed multiplier on type-0 events, a bpm on bpm-change events.
        /// </summary>
        internal double Number;
        internal bool HasNumber;
        internal int Flags;
        /// <summary>
        /// On bpm changes from TryParse this holds the beats per measure, 4 unless the row gives
        /// another.
        /// </summary>
        internal float Speed;
        internal bool HasSpeed;
    }

    internal struct Note
    {
        internal int Type;
        /// <summary>
        /// For a skyarea, the seam line that RenumberSkyGroups turns into a dense 1-based number;
        /// for any other note, its position after Order.
        /// </summary>
        internal int Line;
        internal int Track;
        internal int Start;
        internal int End;
        internal int Flags;
        internal int Flick;
        internal int LeftEase;
        internal int RightEase;
        /// <summary>
        /// The timing group number, with the sign bit set for a note read inside a noinput group
        /// and 0x40000000 set inside a noclip group.
        /// </summary>
        internal int TimingGroup;
        /// <summary>
        /// Four numerator/denominator pairs: start centre, end centre, start width, end width, the
        /// order Encoded reads them back through Fraction at 0, 2, 4 and 6.
        /// </summary>
        internal int[] Plains;
    }

    /// <summary>Bytes that open a JSON chart, ignoring the white space and byte order mark an editor writes.</summary>
    internal static bool LooksJson(byte[] bytes)
    {
        if (bytes == null)
        {
            return false;
        }
        // White space and the three byte order mark bytes are skipped one by one in any order, so
        // `EF BB BF 20 7B` counts as JSON.
        var at = 0;
        while (at < bytes.Length && Space(bytes[at]))
        {
            at++;
        }
        // Only the first byte after the skip is checked; a file that merely opens with `{` passes
        // here and can still fail later in Json.Parse.
        return at < bytes.Length && bytes[at] == '{';
    }

    /// <summary>
    /// Each byte order mark byte is tested alone, so any mix of them counts as white space.
    /// </summary>
    private static bool Space(byte b) =>
        b == ' ' || b == '\t' || b == '\r' || b == '\n' || b == 0xEF || b == 0xBB || b == 0xBF;

    /// <summary>
    /// Reads the editor's JSON into the same chart the text grammar builds, so every
    /// note and directive keeps one vocabulary and one validation.
    /// </summary>
    internal static bool TryParseJson(string text, out TextChart chart, out string reason)
    {
        // The chart is allocated before any check, so the out value is never null, even when the
        // method returns false.
        chart = new TextChart();
        reason = null;
        // The byte order mark is trimmed here as TryParse does; on failure Json.Parse supplies the
        // reason, which gets a prefix below.
        var root = Json.Parse(text.TrimStart('\uFEFF'), out reason);
        if (root == null)
        {
            reason = "not JSON: " + reason;
            return false;
        }
        var map = Json.Object(root);
        if (map == null)
        {
            reason = "the document is not an object";
            return false;
        }
        // Missing fields fall back to 120 bpm and 4 beats.
        chart.Bpm = (float)Json.Number(map, "bpm", 120.0);
        chart.Meter = (float)Json.Number(map, "meter", 4.0);
        var notes = Json.Array(Json.Field(map, "notes"));
        if (notes == null)
        {
            reason = "the document has no notes array";
            return false;
        }
        // An entry that is not an object is skipped silently, but a note with missing or short
        // fractions fails the whole document.
        foreach (var item in notes)
        {
            var note = Json.Object(item);
            if (note == null)
            {
                continue;
            }
            // Fraction row r fills numerator slot r*2 and denominator slot r*2+1, the layout Pairs
            // builds for text rows; rows past the fourth are ignored.
            var plains = new int[8];
            var fractions = Json.Array(Json.Field(note, "fractions"));
            if (fractions == null || fractions.Count < 4)
            {
                reason = "a note has no fractions";
                return false;
            }
            for (var row = 0; row < 4; row++)
            {
                var pair = Json.Array(fractions[row]);
                if (pair == null || pair.Count < 2)
                {
                    reason = "a fraction pair is incomplete";
                    return false;
                }
                plains[row * 2] = (int)Json.Scalar(pair[0]);
                plains[row * 2 + 1] = (int)Json.Scalar(pair[1]);
            }
            // The type is read first because ease bits are kept only for skyareas; other types get
            // 0 whatever the JSON holds.
            var type = (int)Json.Number(note, "type", 0);
            chart.Notes.Add(new Note
            {
                Type = type,
                Line = (int)Json.Number(note, "line", 0),
                Track = (int)Json.Number(note, "track", 0),
                Start = (int)Json.Number(note, "timeMs", 0),
                End = (int)Json.Number(note, "endMs", 0),
                Flags = Has(note, "flags") ? (int)Json.Number(note, "flags", 0) : 0,
                Flick = (int)Json.Number(note, "flick", 0),
                LeftEase = type == TypeSkyArea ? EaseBits((int)Json.Number(note, "leftEase", 0), LeftEaseBits) : 0,
                RightEase = type == TypeSkyArea ? EaseBits((int)Json.Number(note, "rightEase", 0), RightEaseBits) : 0,
                Plains = plains,
            });
        }
        // The events array is optional; without it EnsureSpeed still adds one base speed.
        var events = Json.Array(Json.Field(map, "events"));
        if (events != null)
        {
            foreach (var item in events)
            {
                var evt = Json.Object(item);
                if (evt == null)
                {
                    continue;
                }
                var one = new Event
                {
                    Type = (int)Json.Number(evt, "type", 0),
                    TimeMs = (int)Json.Number(evt, "timeMs", 0),
                    Flags = (int)Json.Number(evt, "flags", 0),
                };
                // When an event has both `bpm` and `value`, `bpm` wins and `value` is ignored.
                if (Has(evt, "bpm"))
                {
                    one.Number = Json.Number(evt, "bpm", 0);
                    one.HasNumber = true;
                }
                else if (Has(evt, "value"))
                {
                    one.Number = Json.Number(evt, "value", 0);
                    one.HasNumber = true;
                }
                if (Has(evt, "speed"))
                {
                    one.Speed = (float)Json.Number(evt, "speed", 0);
                    one.HasSpeed = true;
                }
                chart.Events.Add(one);
            }
        }
        // The same three finishing steps as TryParse, so JSON `line` values of non-skyarea notes
        // are replaced by sorted positions and skyarea lines are renumbered.
        chart.Order();
        chart.RenumberSkyGroups();
        chart.EnsureSpeed();
        return true;
    }

    /// <summary>
    /// Short form used by both parsers to test for a key, so an absent field and a field holding 0
    /// are told apart.
    /// </summary>
    private static bool Has(Dictionary<string, object> map, string key) => Json.Has(map, key);

    /// <summary>
    /// Whether bytes read as a text chart: after blank rows and leading `#` comments,
    /// the first row must open with `chart(`.
    /// </summary>
    internal static bool LooksText(byte[] bytes)
    {
        if (bytes == null)
        {
            return false;
        }
        // Blank space first, then each `#` row up to its newline, which the next SkipBlank
        // consumes together with any blank rows after it.
        var at = SkipBlank(bytes, 0);
        while (at < bytes.Length && bytes[at] == '#')
        {
            while (at < bytes.Length && bytes[at] != '\n')
            {
                at++;
            }
            at = SkipBlank(bytes, at);
        }
        // Fewer than six bytes left means no room for `chart(`.
        if (at + 6 > bytes.Length)
        {
            return false;
        }
        // The match is exact: `Chart(` or `chart (` is not recognised here, although TryParse
        // itself lowercases and trims command names.
        return Encoding.ASCII.GetString(bytes, at, 6) == "chart(";
    }

    /// <summary>
    /// The same byte set as Space, so LooksText and LooksJson skip identical leading bytes.
    /// </summary>
    private static int SkipBlank(byte[] bytes, int at)
    {
        while (at < bytes.Length && (bytes[at] == ' ' || bytes[at] == '\t' || bytes[at] == '\r' || bytes[at] == '\n' ||
                                     bytes[at] == 0xEF || bytes[at] == 0xBB || bytes[at] == 0xBF))
        {
            at++;
        }
        return at;
    }

    /// <summary>Whether the bytes read as plain text at all, independent of their suffix.</summary>
    private static bool LooksPlainText(byte[] bytes)
    {
        // Only the first 512 bytes are inspected; an empty array is never plain text.
        var scan = Math.Min(bytes.Length, 512);
        if (scan == 0)
        {
            return false;
        }
        for (var at = 0; at < scan; at++)
        {
            var b = bytes[at];
            if (b == 0)
            {
                return false;
            }
            // Tab, line feed and carriage return are the only control bytes allowed; bytes of 127
            // and above pass, so UTF-8 prose counts as text.
            if (b == 9 || b == 10 || b == 13)
            {
                continue;
            }
            if (b < 32)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The first row's opening words, so a report can show what it read.</summary>
    private static string FirstRow(byte[] bytes)
    {
        var from = SkipBlank(bytes, 0);
        var to = from;
        // At most 80 bytes of the first non-blank row are kept for the log message.
        while (to < bytes.Length && bytes[to] != '\n' && to - from < 80)
        {
            to++;
        }
        var builder = new StringBuilder();
        for (var at = from; at < to; at++)
        {
            var b = bytes[at];
            // Control and non-ASCII bytes show as `?`, so one multi-byte UTF-8 character shows as
            // several, and a trailing carriage return shows as one.
            builder.Append(b < 32 || b >= 127 ? '?' : (char)b);
        }
        return builder.Length == 0 ? "(empty)" : builder.ToString();
    }

    /// <summary>
    /// The encoded chart, or the reason it did not read. A file that is not a chart
    /// this reads is reported and then passed to the game exactly as it was.
    /// </summary>
    internal static byte[] Encoded(byte[] bytes, string seed, out string reason)
    {
        reason = null;
        // The whole array is decoded up front even when the sniffing below returns the bytes
        // unchanged.
        var text = Encoding.UTF8.GetString(bytes);
        var json = LooksJson(bytes);
        if (!json && !LooksText(bytes))
        {
            // Prose pasted as a chart: say which file was taken and how it began.
            if (LooksPlainText(bytes))
            {
                ModLog.WarnRelease($"chart '{seed}' is text but not a chart this loader reads " +
                    $"(first row: '{FirstRow(bytes)}'); it is passed to the game as it is");
            }
            // A file that reads as neither kind comes back as the same array with a null reason;
            // only prose gets a warning first.
            return bytes;
        }
        TextChart chart;
        // The parser matches the sniff; LooksJson is tested first and no file can open with both
        // `{` and `chart(`.
        if (!(json ? TryParseJson(text, out chart, out reason) : TryParse(text, out chart, out reason)))
        {
            reason = (json ? "json chart: " : "text chart: ") + reason;
            // A null result with a reason signals a chart that was recognised but broke a rule.
            return null;
        }
        // Order matters: zero-length areas leave Notes before fractions are bounded and before
        // Build sees them; BoundFractions touches only Notes, so NoInput keeps its authored
        // fractions, which feed only the float visuals below.
        DropEmptySkyAreas(chart);
        BoundFractions(chart);
        var encoded = Icp1Writer.Build(chart, seed);
        // Both maps are keyed by a note's index in the final Notes list, the order Build has just
        // encoded.
        var groups = new Dictionary<long, int>();
        var skyGroups = new Dictionary<long, long>();
        for (var at = 0; at < chart.Notes.Count; at++)
        {
            var one = chart.Notes[at];
            if (one.TimingGroup != 0)
            {
                groups[at] = one.TimingGroup;
            }
            if (one.Type == TypeSkyArea)
            {
                // The skyarea's renumbered seam line is recorded for every skyarea, whether or not
                // it sits in a timing group.
                skyGroups[at] = (uint)one.Line;
            }
        }
        // Each global speed event is also published as a group-0 speed directive, next to the
        // per-group speeds GroupSpeed already added.
        foreach (var evt in chart.Events)
        {
            if (evt.Type == 0 && evt.HasNumber)
            {
                chart.Directives.Add(new SceneDirectives.Entry
                {
                    Kind = SceneDirectives.Kind.GroupSpeed,
                    Time = evt.TimeMs,
                    Group = 0,
                    X = (float)evt.Number,
                });
            }
        }
        // One visual per no-input area, its Id carrying the area's index in NoInput and its
        // fractions turned into floats.
        var background = new List<SceneDirectives.SkyVisual>(chart.NoInput.Count);
        for (var at = 0; at < chart.NoInput.Count; at++)
        {
            var one = chart.NoInput[at];
            background.Add(new SceneDirectives.SkyVisual
            {
                Id = BackgroundIdBase | at,
                Group = (uint)one.Line,
                TimingGroup = one.TimingGroup,
                Start = one.Start,
                End = one.End,
                StartCenter = Fraction(one.Plains, 0),
                EndCenter = Fraction(one.Plains, 2),
                StartWidth = Fraction(one.Plains, 4),
                EndWidth = Fraction(one.Plains, 6),
                LeftEase = one.LeftEase,
                RightEase = one.RightEase,
                NoClip = (one.TimingGroup & 0x40000000) != 0,
                PrevLo = 0f, PrevHi = 1f, NextLo = 0f, NextHi = 1f,
                IsFirst = true, IsLast = true,
            });
        }
        // A rail may only run on from an area it overlaps.
        JoinVisuals(background);
        // Sky note visuals are appended only after joining, so they are never linked to an area or
        // to each other.
        background.AddRange(chart.SkyNotes);
        SceneDirectives.Publish(seed, chart.Directives, groups, skyGroups, background, chart.Lyrics);
        return encoded;
    }

    /// <summary>
    /// Pair is the numerator's slot; a zero denominator gives 0 rather than an infinite value.
    /// Plains {1,4,…} at pair 0 gives 0.25.
    /// </summary>
    private static float Fraction(int[] plains, int pair)
    {
        var denominator = plains[pair + 1];
        return denominator == 0 ? 0f : (float)plains[pair] / denominator;
    }

    /// <summary>
    /// Joins each visual to the one in its group that starts where it ends and whose
    /// head overlaps its tail the most, recording the shared span on both.
    /// </summary>
    internal static void JoinVisuals(List<SceneDirectives.SkyVisual> visuals)
    {
        // Visuals are bucketed by Group, so only visuals on the same line can ever be joined.
        var byGroup = new Dictionary<long, List<int>>();
        for (var at = 0; at < visuals.Count; at++)
        {
            var group = visuals[at].Group;
            if (!byGroup.TryGetValue(group, out var list))
            {
                byGroup[group] = list = new List<int>();
            }
            list.Add(at);
        }
        foreach (var list in byGroup.Values)
        {
            // Sorting by start and then by original index keeps the order fixed when starts tie.
            list.Sort((a, b) =>
            {
                var started = visuals[a].Start.CompareTo(visuals[b].Start);
                return started == 0 ? a.CompareTo(b) : started;
            });
            // Every visual scans every other in its bucket for the best successor, so a line with
            // n visuals costs n² comparisons.
            for (var row = 0; row < list.Count; row++)
            {
                var index = list[row];
                var visual = visuals[index];
                var successor = -1;
                var lo = 0f;
                var hi = 0f;
                var overlap = -1f;
                for (var other = 0; other < list.Count; other++)
                {
                    if (other == row)
                    {
                        continue;
                    }
                    var candidateIndex = list[other];
                    var candidate = visuals[candidateIndex];
                    // It starts where this one ends, within the join tolerance.
                    if (candidate.Start < visual.Start || Math.Abs((long)candidate.Start - visual.End) > JoinToleranceMs)
                    {
                        continue;
                    }
                    // Both spans run from centre minus half the width to centre plus half. End
                    // centre 0.5, width 0.5 gives [0.25, 0.75]; a start centre 0.75, width 0.5
                    // gives [0.5, 1.0]; the shared span is [0.5, 0.75], width 0.25.
                    var lowNow = visual.EndCenter - visual.EndWidth * 0.5f;
                    var highNow = visual.EndCenter + visual.EndWidth * 0.5f;
                    var lowLater = candidate.StartCenter - candidate.StartWidth * 0.5f;
                    var highLater = candidate.StartCenter + candidate.StartWidth * 0.5f;
                    var lower = Math.Max(lowNow, lowLater);
                    var upper = Math.Min(highNow, highLater);
                    var width = upper - lower;
                    // A negative width means the spans are apart; a zero width can still win while
                    // nothing better is found, and on a tie the earlier candidate in sorted order
                    // is kept.
                    if (width < 0f || width <= overlap)
                    {
                        continue;
                    }
                    successor = candidateIndex;
                    lo = lower;
                    hi = upper;
                    overlap = width;
                }
                if (successor < 0)
                {
                    continue;
                }
                // The visuals are structs, so both copies are changed and written back; a visual
                // picked by several predecessors keeps the shared span of the last one processed.
                var next = visuals[successor];
                next.PrevLo = lo;
                next.PrevHi = hi;
                next.IsFirst = false;
                visual.NextLo = lo;
                visual.NextHi = hi;
                visual.IsLast = false;
                visuals[index] = visual;
                visuals[successor] = next;
            }
        }
    }

    /// <summary>
    /// A skyarea with no duration cannot be judged. It is moved into the no-input
    /// visuals so it still draws its surface instead of leaving a gap in the sky.
    /// </summary>
    private static void DropEmptySkyAreas(TextChart chart)
    {
        // Walking backwards lets RemoveAt drop an item without shifting any index not yet visited.
        for (var at = chart.Notes.Count - 1; at >= 0; at--)
        {
            var one = chart.Notes[at];
            // Any duration of 2 ms or less moves, negative durations included: 1000–1002 moves,
            // 1000–1003 stays judged.
            if (one.Type == TypeSkyArea && one.End - one.Start <= ZeroPointSkyAreaMs)
            {
                chart.Notes.RemoveAt(at);
                chart.NoInput.Add(one);
            }
        }
    }

    /// <summary>
    /// Bounds every fraction so its numerator and denominator fit the game's three
    /// signed bytes while its value is kept as closely as possible.
    /// </summary>
    private static void BoundFractions(TextChart chart)
    {
        for (var at = 0; at < chart.Notes.Count; at++)
        {
            var one = chart.Notes[at];
            // Bound changes the array in place and returns it; the write-back stores the struct
            // copy.
            one.Plains = Bound(one.Plains);
            chart.Notes[at] = one;
        }
    }

    private static int[] Bound(int[] plains)
    {
        for (var pair = 0; pair < 4; pair++)
        {
            var numerator = plains[pair * 2];
            var denominator = plains[pair * 2 + 1];
            // A zero denominator is left alone; Fraction later reads such a pair as 0.
            if (denominator == 0)
            {
                continue;
            }
            // Reducing first means 16777216/33554432 becomes 1/2 and needs no scaling at all.
            var divisor = Gcd(numerator, denominator);
            long over = numerator / divisor;
            long under = denominator / divisor;
            var peak = Math.Max(Math.Abs(over), Math.Abs(under));
            if (peak <= FractionCeiling)
            {
                continue;
            }
            // Both terms are scaled by the same factor so the value stays close: 10000000/3 has
            // peak 10000000, scale 0.8388607, and becomes 8388607/3.
            var scale = (double)FractionCeiling / peak;
            var scaledNumerator = (long)Math.Round(over * scale);
            var scaledDenominator = (long)Math.Round(under * scale);
            // A small denominator can round to zero; it is set to ±1 with the original sign, so
            // 100000000/1 becomes 8388607/1 instead of a division by zero.
            if (scaledDenominator == 0)
            {
                scaledDenominator = under < 0 ? -1 : 1;
            }
            // The rounded pair is reduced again; a numerator that rounded to 0 ends as 0/1 because
            // Gcd(0, d) is d.
            divisor = Gcd(scaledNumerator, scaledDenominator);
            plains[pair * 2] = (int)(scaledNumerator / divisor);
            plains[pair * 2 + 1] = (int)(scaledDenominator / divisor);
        }
        return plains;
    }

    private static long Gcd(long a, long b)
    {
        // Signs are dropped so the divisor is positive and dividing by it keeps each fraction's
        // sign where it was.
        a = Math.Abs(a);
        b = Math.Abs(b);
        while (b != 0)
        {
            (a, b) = (b, a % b);
        }
        // Gcd(0, 0) returns 1 so callers can always divide by the result.
        return a == 0 ? 1 : a;
    }

    /// <summary>A live line that cannot be understood aborts here, naming the rule, so the
    /// author fixes this line rather than learning about it in game.</summary>
    internal static bool TryParse(string text, out TextChart chart, out string reason)
    {
        chart = new TextChart();
        reason = null;
        // A byte order mark an editor writes is not part of the first row.
        var rows = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // Named timing groups are numbered after the highest numeric one. The headers
        // are read before any command row, so a name resolves wherever it is used.
        var groupNumbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var declaredMaximum = 0;
        foreach (var row in rows)
        {
            var header = TimingGroupHeader(row);
            if (header != null && Int(header, out var declared) && declared > declaredMaximum)
            {
                declaredMaximum = declared;
            }
        }
        foreach (var row in rows)
        {
            var header = TimingGroupHeader(row);
            if (header != null && !Int(header, out _) && !groupNumbers.ContainsKey(header))
            {
                groupNumbers[header] = ++declaredMaximum;
            }
        }

        // State carried from row to row: the open group and its options, the current seam line and
        // the previous skyarea's end, whether a chart row was seen, whether an offset was taken,
        // and a count of notes dropped by noinput groups.
        var grouped = false;
        var groupNoInput = false;
        var groupNoClip = false;
        var group = 0;
        var seamLine = 0;
        var lastEnd = int.MinValue;
        var headed = false;
        var offsetChanged = false;
        var hidden = 0;
        var noInputLines = new HashSet<long>();
        foreach (var raw in rows)
        {
            var row = Active(raw);
            if (row.Length == 0)
            {
                continue;
            }
            // Closing resets all group state; groups do not nest, and a new `timinggroup(` row
            // simply replaces the open one.
            if (row == "}" || row.StartsWith("groupend(", StringComparison.Ordinal))
            {
                grouped = groupNoInput = groupNoClip = false;
                group = 0;
                continue;
            }
            // Rows without a parenthesised body, or with `(` first, are skipped without error,
            // which covers a lone `{`.
            var open = row.IndexOf('(');
            var close = row.LastIndexOf(')');
            if (open <= 0 || close <= open)
            {
                continue;
            }
            // The command name is trimmed and lowercased, so `Tap (1000,2,3)` reads as `tap`.
            var command = row.Substring(0, open).Trim().ToLowerInvariant();
            // Lyrics are handled before the plain comma split below, because a quoted line may
            // hold commas.
            if (command == "text")
            {
                if (!Lyric(row.Substring(open + 1, close - open - 1), out var lyric, out reason))
                {
                    return false;
                }
                chart.Lyrics.Add(lyric);
                continue;
            }
            if (command == "timinggroup")
            {
                // An unknown label leaves group 0, yet the row still opens a group and its options
                // still apply.
                var payload = row.Substring(open + 1, close - open - 1);
                var arguments = payload.Split(',');
                for (var at = 0; at < arguments.Length; at++)
                {
                    arguments[at] = arguments[at].Trim();
                }
                group = 0;
                if (arguments.Length > 0)
                {
                    if (Int(arguments[0], out var numeric))
                    {
                        group = numeric;
                    }
                    else if (groupNumbers.TryGetValue(arguments[0], out var named))
                    {
                        group = named;
                    }
                }
                grouped = true;
                groupNoClip = payload.IndexOf("noclip", StringComparison.OrdinalIgnoreCase) >= 0;
                // The options are found as substrings anywhere in the body; noclip always implies
                // noinput.
                groupNoInput = payload.IndexOf("noinput", StringComparison.OrdinalIgnoreCase) >= 0 || groupNoClip;
                continue;
            }
            // Every other command splits on every comma with no quoting, then trims each argument.
            var arg = row.Substring(open + 1, close - open - 1).Split(',');
            for (var at = 0; at < arg.Length; at++)
            {
                arg[at] = arg[at].Trim();
            }
            // Beam rows are accepted and produce nothing.
            if (command == "beam")
            {
                continue;
            }
            // Inside a noinput group, speed and bpm rows only set speeds and a malformed one is
            // skipped instead of failing the file.
            if (grouped && groupNoInput)
            {
                if (command == "track")
                {
                    if (arg.Length >= 2 && Int(arg[0], out var noInputTime) && Num(arg[1], out var noInputMultiplier))
                    {
                        if (group != 0)
                        {
                            GroupSpeed(chart, group, noInputTime, noInputMultiplier);
                        }
                        else
                        {
                            chart.Events.Add(new Event { Type = 0, TimeMs = noInputTime, Number = noInputMultiplier, HasNumber = true });
                        }
                    }
                    continue;
                }
                if (command == "bpm")
                {
                    if (arg.Length >= 2 && Int(arg[0], out var noInputBpmTime) && Num(arg[1], out var noInputBpm) && chart.Bpm > 0f)
                    {
                        if (group != 0)
                        {
                            // A bpm becomes a multiplier against the chart bpm: at chart(120, 4) a
                            // bpm of 180 gives 1.5. A row above the chart row divides by the 120
                            // default.
                            GroupSpeed(chart, group, noInputBpmTime, noInputBpm / chart.Bpm);
                        }
                        else
                        {
                            chart.Events.Add(new Event { Type = 0, TimeMs = noInputBpmTime, Number = noInputBpm / chart.Bpm, HasNumber = true });
                        }
                    }
                    continue;
                }
            }
            // The note count before the command shows afterwards whether this row added a note
            // that needs its group applied.
            var before = chart.Notes.Count;
            switch (command)
            {
                case "chart":
                    if (arg.Length < 2 || !Num(arg[0], out var bpm) || !Num(arg[1], out var meter))
                    {
                        return Fail("chart(bpm, beats)", out reason);
                    }
                    // A later chart row overwrites the earlier values, but rows already read keep
                    // whatever bpm they used.
                    chart.Bpm = (float)bpm;
                    chart.Meter = (float)meter;
                    headed = true;
                    break;
                case "track":
                    if (arg.Length < 2 || !Int(arg[0], out var time) || !Num(arg[1], out var multiplier))
                    {
                        return Fail("track(ms, speed)", out reason);
                    }
                    // Inside a numbered group the row becomes a group speed directive rather than
                    // a global event.
                    if (group != 0)
                    {
                        GroupSpeed(chart, group, time, multiplier);
                    }
                    else
                    {
                        chart.Events.Add(new Event { Type = 0, TimeMs = time, Number = multiplier, HasNumber = true });
                    }
                    break;
                case "bpm":
                    if (arg.Length < 2 || !Int(arg[0], out var changeTime) || !Num(arg[1], out var changeBpm))
                    {
                        return Fail("bpm(ms, bpm[, beats[, mode]])", out reason);
                    }
                    // Beats default to 4 both when missing and when unparsable; only a fourth
                    // argument that parses to nonzero switches the event type from 1 to 2.
                    var beats = 4.0;
                    if (arg.Length > 2 && !Num(arg[2], out beats))
                    {
                        beats = 4.0;
                    }
                    var mode = 0;
                    if (arg.Length > 3 && Num(arg[3], out var modeValue))
                    {
                        mode = (int)modeValue;
                    }
                    // A group bpm row needs a positive chart bpm to become a multiplier; otherwise
                    // it falls through to a global bpm event.
                    if (group != 0 && chart.Bpm > 0f)
                    {
                        GroupSpeed(chart, group, changeTime, changeBpm / chart.Bpm);
                    }
                    else
                    {
                        chart.Events.Add(new Event
                        {
                            Type = mode == 0 ? 1 : 2,
                            TimeMs = changeTime,
                            Number = changeBpm,
                            HasNumber = true,
                            Speed = (float)beats,
                            HasSpeed = true,
                        });
                    }
                    break;
                // Both take ms, width, lane; a bomb differs only by its flag. tap(1000, 2, 3)
                // stores centre 3/4 and width 2/4.
                case "tap":
                case "bomb":
                    if (arg.Length < 3 || !Int(arg[0], out var startMs) || !Int(arg[1], out var width) || !Int(arg[2], out var lane))
                    {
                        return Fail(command + "(ms, width, lane)", out reason);
                    }
                    chart.Notes.Add(new Note
                    {
                        Type = TypeTap,
                        Line = chart.Notes.Count,
                        Track = Lane(lane),
                        Start = startMs,
                        End = startMs,
                        Flags = command == "bomb" ? BombFlag : 0,
                        Plains = Pairs(lane, 4, lane, 4, width, 4, width, 4),
                    });
                    break;
                // The argument order is ms, lane, width, duration, unlike tap; the end is start
                // plus duration.
                case "hold":
                    if (arg.Length < 4 || !Int(arg[0], out var holdStart) || !Int(arg[1], out var holdLane) ||
                        !Int(arg[2], out var holdWidth) || !Int(arg[3], out var duration))
                    {
                        return Fail("hold(ms, lane, width, duration)", out reason);
                    }
                    chart.Notes.Add(new Note
                    {
                        Type = TypeHold,
                        Line = chart.Notes.Count,
                        Track = Lane(holdLane),
                        Start = holdStart,
                        End = holdStart + duration,
                        Plains = Pairs(holdLane, 4, holdLane, 4, holdWidth, 4, holdWidth, 4),
                    });
                    break;
                case "lane":
                    if (arg.Length < 3 || !Int(arg[0], out var laneTime) || !Int(arg[1], out var laneIndex) || !Int(arg[2], out var laneEnabled))
                    {
                        return Fail("lane(ms, lane, enabled)", out reason);
                    }
                    // The lane goes in the low bits and 256 is added when enabled: lane(500, 2, 1)
                    // gives flags 258.
                    chart.Events.Add(new Event { Type = 3, TimeMs = laneTime, Flags = laneIndex + (laneEnabled != 0 ? 256 : 0) });
                    break;
                case "flick":
                    if (arg.Length < 5 || !Int(arg[0], out var flickTime) || !Int(arg[1], out var flickX) ||
                        !Int(arg[2], out var flickSplit) || !Int(arg[3], out var flickWidth) || !Int(arg[4], out var flickType))
                    {
                        return Fail("flick(ms, x, split, width, type)", out reason);
                    }
                    // A zero split becomes 1 so the fraction pairs never have a zero denominator.
                    if (flickSplit == 0)
                    {
                        flickSplit = 1;
                    }
                    chart.Notes.Add(new Note
                    {
                        Type = TypeFlick,
                        Line = chart.Notes.Count,
                        Track = 4,
                        Start = flickTime,
                        End = flickTime,
                        Flick = flickType,
                        Plains = Pairs(flickX, flickSplit, flickX, flickSplit, flickWidth, flickSplit, flickWidth, flickSplit),
                    });
                    break;
                case "skynote":
                    if (arg.Length < 4 || !Int(arg[0], out var pointTime) || !Int(arg[1], out var pointX) ||
                        !Int(arg[2], out var pointSplit) || !Int(arg[3], out var pointWidth))
                    {
                        return Fail("skynote(ms, centre, split, width)", out reason);
                    }
                    if (pointSplit == 0)
                    {
                        pointSplit = 1;
                    }
                    // The judged tap is snapped to quarters and clamped to 1..4 while the visual
                    // keeps the exact value: skynote(1000, 1, 2, 1) gives a tap at 2/4, width 2/4,
                    // and a visual at 0.5, width 0.5.
                    var pointCentre = (int)Math.Round(pointX * 4.0 / pointSplit);
                    var pointWide = (int)Math.Round(pointWidth * 4.0 / pointSplit);
                    pointCentre = Math.Clamp(pointCentre, 1, 4);
                    pointWide = Math.Clamp(pointWide, 1, 4);
                    chart.Notes.Add(new Note
                    {
                        Type = TypeTap,
                        Line = chart.Notes.Count,
                        Track = 1,
                        Start = pointTime,
                        End = pointTime,
                        Flags = SkyNoteFlag,
                        Plains = Pairs(pointCentre, 4, pointCentre, 4, pointWide, 4, pointWide, 4),
                    });
                    // The visual's Id is this sky note's index, it lasts 1 ms, and its eases are
                    // the index-0 bits of each table.
                    chart.SkyNotes.Add(new SceneDirectives.SkyVisual
                    {
                        Id = SkyNoteIdBase | chart.SkyNotes.Count,
                        Start = pointTime,
                        End = pointTime + 1,
                        IsSkyNote = true,
                        StartCenter = (float)pointX / pointSplit,
                        EndCenter = (float)pointX / pointSplit,
                        StartWidth = (float)pointWidth / pointSplit,
                        EndWidth = (float)pointWidth / pointSplit,
                        LeftEase = 4,
                        RightEase = 32,
                        PrevLo = 0f, PrevHi = 1f, NextLo = 0f, NextHi = 1f,
                        IsFirst = true, IsLast = true,
                    });
                    break;
                case "skyarea":
                    // Ten values, or eleven with the line the area continues.
                    if (arg.Length != 10 && arg.Length != 11)
                    {
                        // Ten values, or eleven with the line the area continues.
                        return Fail("skyarea(ms, sx, sxSplit, sw, ex, exSplit, ew, easeL, easeR, dur[, group])", out reason);
                    }
                    var values = new int[arg.Length];
                    for (var at = 0; at < arg.Length; at++)
                    {
                        if (!Int(arg[at], out values[at]))
                        {
                            return Fail("skyarea with a non-number", out reason);
                        }
                    }
                    // An eleventh value names the seam line outright; otherwise the area stays on
                    // the current line when it starts within 2 ms of the last area's end. An area
                    // at 1000 lasting 500 ends at 1500, so one at 1501 continues and one at 1510
                    // opens the next line.
                    if (arg.Length == 11)
                    {
                        seamLine = values[10];
                    }
                    else if (lastEnd == int.MinValue || Math.Abs(values[0] - lastEnd) > ZeroPointSkyAreaMs)
                    {
                        seamLine++;
                    }
                    lastEnd = values[0] + values[9];
                    // The splits are checked after the seam line and last end are updated, but a
                    // zero split fails the whole file anyway.
                    if (values[2] == 0 || values[5] == 0)
                    {
                        return Fail("skyarea with a zero split", out reason);
                    }
                    chart.Notes.Add(new Note
                    {
                        Type = TypeSkyArea,
                        Line = seamLine,
                        Track = 4,
                        Start = values[0],
                        End = values[0] + values[9],
                        LeftEase = EaseBits(values[7], LeftEaseBits),
                        RightEase = EaseBits(values[8], RightEaseBits),
                        Plains = Pairs(values[1], values[2], values[4], values[5], values[3], values[2], values[6], values[5]),
                    });
                    break;
                case "noinput":
                    // Only authored line numbers are collected here; the matching areas move to
                    // NoInput after every row is read, before lines are renumbered.
                    if (arg.Length != 1 || !Int(arg[0], out var noInputLine) || noInputLine < 0)
                    {
                        return Fail("noinput(group)", out reason);
                    }
                    noInputLines.Add(noInputLine);
                    break;
                case "hidegroup":
                    if (arg.Length != 2 || !Int(arg[0], out var groupHideTime) || !Int(arg[1], out var groupHideFlag))
                    {
                        return Fail("hidegroup(ms, flag)", out reason);
                    }
                    if (groupHideFlag != 0 && groupHideFlag != 1)
                    {
                        return Fail("hidegroup flag 0 or 1", out reason);
                    }
                    // The directive takes the currently open group, 0 outside any group.
                    chart.Directives.Add(new SceneDirectives.Entry
                    {
                        Kind = SceneDirectives.Kind.HideGroup,
                        Time = groupHideTime,
                        Group = group,
                        Value = groupHideFlag,
                    });
                    break;
                case "scenecontrol":
                    // The mode is the second argument.
                    if (arg.Length < 2 || !Int(arg[0], out var controlTime))
                    {
                        return Fail("scenecontrol(ms, mode, ...)", out reason);
                    }
                    // The mode is matched case-insensitively; any mode other than the two below
                    // fails the file.
                    var modeName = arg[1].Trim().ToLowerInvariant();
                    if (modeName == "trackdisplay")
                    {
                        if (arg.Length != 4 || !Int(arg[2], out var display) || !Int(arg[3], out var displayAlpha))
                        {
                            return Fail("scenecontrol(ms, trackdisplay, durationMs, alpha)", out reason);
                        }
                        // The duration must not be negative and alpha must fit one byte.
                        if (display < 0 || displayAlpha < 0 || displayAlpha > 255)
                        {
                            return Fail("trackdisplay duration >= 0 and alpha 0..255", out reason);
                        }
                        chart.Directives.Add(new SceneDirectives.Entry
                        {
                            Kind = SceneDirectives.Kind.TrackDisplay,
                            Time = controlTime,
                            Value = display,
                            Mode = displayAlpha,
                        });
                        break;
                    }
                    if (modeName == "hidegroup")
                    {
                        if (arg.Length != 4 || !Int(arg[2], out var hideGroup) || !Int(arg[3], out var hideFlag))
                        {
                            return Fail("scenecontrol(ms, hidegroup, group, flag)", out reason);
                        }
                        if (hideFlag != 0 && hideFlag != 1)
                        {
                            return Fail("hidegroup flag 0 or 1", out reason);
                        }
                        chart.Directives.Add(new SceneDirectives.Entry
                        {
                            Kind = SceneDirectives.Kind.HideGroup,
                            Time = controlTime,
                            Group = hideGroup,
                            Value = hideFlag,
                        });
                        break;
                    }
                    return Fail("scenecontrol mode '" + modeName + "' (trackdisplay or hidegroup)", out reason);
                case "trackmove":
                    if (arg.Length != 9 || !Int(arg[0], out var moveTime) ||
                        !Num(arg[1], out var moveX) || !Num(arg[2], out var moveY) || !Num(arg[3], out var moveZ) ||
                        !Num(arg[4], out var moveXoz) || !Num(arg[5], out var moveYoz) || !Num(arg[6], out var moveXoy) ||
                        !Int(arg[7], out var moveMode) || !Int(arg[8], out var moveDuration))
                    {
                        return Fail("trackmove(ms, x,y,z, xoz,yoz,xoy, ease, durationMs)", out reason);
                    }
                    // Ease modes outside 0..3 and negative durations fail the row.
                    if (moveMode < 0 || moveMode > 3)
                    {
                        return Fail("trackmove ease 0..3", out reason);
                    }
                    if (moveDuration < 0)
                    {
                        return Fail("trackmove duration >= 0", out reason);
                    }
                    chart.Directives.Add(new SceneDirectives.Entry
                    {
                        Kind = SceneDirectives.Kind.TrackMove,
                        Time = moveTime,
                        X = (float)moveX,
                        Y = (float)moveY,
                        Z = (float)moveZ,
                        Xoz = (float)moveXoz,
                        Yoz = (float)moveYoz,
                        Xoy = (float)moveXoy,
                        Mode = moveMode,
                        Duration = moveDuration,
                    });
                    break;
                case "setcolor":
                    if (arg.Length < 3 || arg.Length > 4 || !Int(arg[0], out var colourTime) || !Int(arg[1], out var colourGroup))
                    {
                        return Fail("setcolor(ms, group, #RRGGBB[AA][, edgeGlow])", out reason);
                    }
                    if (!Hex(arg[2], out var rgba))
                    {
                        return Fail("setcolor colour #RRGGBB or #RRGGBBAA", out reason);
                    }
                    // Edge glow is on unless a fourth argument reads as false.
                    var withGlow = true;
                    if (arg.Length == 4 && !Flag(arg[3], out withGlow))
                    {
                        return Fail("setcolor edgeGlow 0/1 or true/false", out reason);
                    }
                    chart.Directives.Add(new SceneDirectives.Entry
                    {
                        Kind = SceneDirectives.Kind.SetColor,
                        Time = colourTime,
                        Group = colourGroup,
                        Rgba = rgba,
                        EdgeGlow = withGlow,
                    });
                    break;
                case "showtext":
                    if (arg.Length < 2 || arg.Length > 3 || !Int(arg[0], out var textTime) || !Int(arg[1], out var identifier))
                    {
                        return Fail("showtext(ms, id[, size])", out reason);
                    }
                    // A missing size stays 0.
                    var textSize = 0;
                    if (arg.Length == 3 && !Int(arg[2], out textSize))
                    {
                        return Fail("showtext size", out reason);
                    }
                    chart.Directives.Add(new SceneDirectives.Entry
                    {
                        Kind = SceneDirectives.Kind.ShowText,
                        Time = textTime,
                        Value = identifier,
                        Size = textSize,
                    });
                    break;
                case "audiooffset":
                    if (arg.Length != 1 || !Int(arg[0], out var offset))
                    {
                        return Fail("audiooffset(ms)", out reason);
                    }
                    // Only the first offset in a file counts.
                    if (offsetChanged)
                    {
                        break;
                    }
                    offsetChanged = true;
                    chart.Directives.Add(new SceneDirectives.Entry
                    {
                        Kind = SceneDirectives.Kind.AudioOffset,
                        Time = 0,
                        Value = offset,
                    });
                    break;
                case "skyareapack":
                case "packpiece":
                    // Two spellings of one removed command.
                    return Fail(command + " is retired: connected " +
                        "skyarea geometry is classified at run time, not packed by hand", out reason);
                // Unknown commands are ignored rather than failing the file.
                default:
                    break;
            }
            if (chart.Notes.Count > before)
            {
                var note = chart.Notes[chart.Notes.Count - 1];
                // The group sits in the low bits with the sign bit for noinput and 0x40000000 for
                // noclip; group 2 with noclip gives 2 | int.MinValue | 0x40000000, since noclip
                // always brings noinput.
                note.TimingGroup = group | (grouped && groupNoInput ? int.MinValue : 0)
                    | (grouped && groupNoClip ? 0x40000000 : 0);
                if (grouped && groupNoInput)
                {
                    // Inside a `noinput` group a skyarea is only drawn; other notes are dropped.
                    chart.Notes.RemoveAt(chart.Notes.Count - 1);
                    // Only skyareas survive a noinput group, as drawn visuals; any other note is
                    // counted and discarded.
                    if (note.Type == TypeSkyArea)
                    {
                        chart.NoInput.Add(note);
                    }
                    else
                    {
                        hidden++;
                    }
                }
                else
                {
                    chart.Notes[chart.Notes.Count - 1] = note;
                }
            }
        }
        // The header is checked only after every row, so a chart row may appear anywhere, though
        // rows above it see the default bpm.
        if (!headed)
        {
            reason = "the file has no chart(bpm, beats) row";
            return false;
        }
        // Skyareas on a line named by a `noinput(group)` row are drawn, never judged.
        if (noInputLines.Count > 0)
        {
            // Backwards again, so removal does not skip the next note.
            for (var at = chart.Notes.Count - 1; at >= 0; at--)
            {
                var one = chart.Notes[at];
                if (one.Type == TypeSkyArea && noInputLines.Contains(one.Line))
                {
                    chart.Notes.RemoveAt(at);
                    chart.NoInput.Add(one);
                }
            }
        }
        // Lyrics are settled, notes sorted before skyarea lines are renumbered, and a base speed
        // is ensured, the same finish TryParseJson uses.
        FinishLyrics(chart.Lyrics);
        chart.Order();
        chart.RenumberSkyGroups();
        chart.EnsureSpeed();
        return true;
    }

    /// <summary>A chart with no base speed gets one at time zero.</summary>
    private void SeedScrollSpeed()
    {
        foreach (var evt in Events)
        {
            if (evt.Type == 0)
            {
                return;
            }
        }
        // The base speed goes first in the list, ahead of any event already at time zero.
        Events.Insert(0, new Event { Type = 0, TimeMs = 0, Number = 1.0, HasNumber = true });
    }

    /// <summary>Sorts notes by start time and numbers every note that is not a skyarea in that order.</summary>
    private void Order()
    {
        var count = Notes.Count;
        var index = new int[count];
        for (var at = 0; at < count; at++)
        {
            index[at] = at;
        }
        // Array.Sort is not stable, so the index tie-break keeps notes with equal start times in
        // the order they were written.
        Array.Sort(index, (a, b) =>
        {
            var started = Notes[a].Start.CompareTo(Notes[b].Start);
            return started == 0 ? a.CompareTo(b) : started;
        });
        var renumbered = new List<Note>(count);
        foreach (var at in index)
        {
            var one = Notes[at];
            if (one.Type != TypeSkyArea)
            {
                one.Line = renumbered.Count;
            }
            renumbered.Add(one);
        }
        Notes.Clear();
        Notes.AddRange(renumbered);
    }

    private void RenumberSkyGroups()
    {
        var order = new List<int>();
        for (var at = 0; at < Notes.Count; at++)
        {
            if (Notes[at].Type == TypeSkyArea)
            {
                order.Add(at);
            }
        }
        // The same start-then-index order as Order, so first appearance is decided by time.
        order.Sort((a, b) =>
        {
            var started = Notes[a].Start.CompareTo(Notes[b].Start);
            return started == 0 ? a.CompareTo(b) : started;
        });
        // Each seam line gets its number on its first area, so lines that run side by side keep
        // theirs when their areas interleave in time.
        var lines = new Dictionary<long, int>();
        foreach (var at in order)
        {
            var one = Notes[at];
            if (!lines.TryGetValue(one.Line, out var line))
            {
                line = lines.Count + 1;
                lines[one.Line] = line;
            }
            one.Line = line;
            Notes[at] = one;
        }
    }

    /// <summary>
    /// Guarantees a multiplier-1 speed event at time zero when no type-0 event exists, so Encoded
    /// always publishes at least one group-0 speed.
    /// </summary>
    private void EnsureSpeed()
    {
        foreach (var evt in Events)
        {
            if (evt.Type == 0)
            {
                return;
            }
        }
        Events.Insert(0, new Event { Type = 0, TimeMs = 0, Number = 1.0, HasNumber = true });
    }

    private static int Lane(int lane)
    {
        // Lanes 1..4 map to track 1, lane 0 to track 2, and anything else, negative or above 4, to
        // track 3.
        if (lane >= 1 && lane <= 4)
        {
            return 1;
        }
        return lane == 0 ? 2 : 3;
    }

    /// <summary>The ease table is read by index: a stray number must not escape the array.</summary>
    private static int EaseBits(int ease, int[] bits) =>
        ease >= 0 && ease < bits.Length ? bits[ease] : 0;

    /// <summary>Accepts `#RRGGBB` and `#RRGGBBAA`, with or without the `#`.</summary>
    internal static bool Hex(string text, out uint rgba)
    {
        rgba = 0;
        var body = text.Trim();
        if (body.StartsWith("#", StringComparison.Ordinal))
        {
            body = body.Substring(1);
        }
        // Six digits get an opaque alpha appended, so `#FF0000` reads as 0xFF0000FF; any other
        // length, such as five digits, fails.
        if (body.Length == 6)
        {
            body += "FF";
        }
        if (body.Length != 8)
        {
            return false;
        }
        // The digits are read as one RRGGBBAA number, so `#FF000080` gives 0xFF000080.
        return uint.TryParse(body, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgba);
    }

    private static bool Flag(string text, out bool value)
    {
        // Four spellings each for true and false, matched after trimming and lowercasing; anything
        // else is reported as unreadable.
        switch (text.Trim().ToLowerInvariant())
        {
            case "true": case "yes": case "on": case "1":
                value = true;
                return true;
            case "false": case "no": case "off": case "0":
                value = false;
                return true;
            default:
                value = false;
                return false;
        }
    }

    /// <summary>
    /// Speed and bpm rows inside a numbered group come through here as directives, never as chart
    /// events.
    /// </summary>
    private static void GroupSpeed(TextChart chart, int group, int time, double multiplier)
    {
        chart.Directives.Add(new SceneDirectives.Entry
        {
            Kind = SceneDirectives.Kind.GroupSpeed,
            Time = time,
            Group = group,
            X = (float)multiplier,
        });
    }

    /// <summary>
    /// The order is start centre numerator and denominator, end centre, start width, end width.
    /// </summary>
    private static int[] Pairs(int a, int b, int c, int d, int e, int f, int g, int h) =>
        new[] { a, b, c, d, e, f, g, h };

    // ------------------------------------------------------------------ song text

    /// <summary>
    /// `text(timeMs, "line"[, key=value…])`: a lyric line with its default look,
    /// each option overriding one setting.
    /// </summary>
    private static bool Lyric(string body, out SceneDirectives.Text text, out string reason)
    {
        // End -1 means unset: FinishLyrics only honours an End later than Start. Fill and Shadow
        // use the RRGGBBAA layout that Hex produces.
        text = new SceneDirectives.Text
        {
            Size = 40f,
            Side = 0,
            X = -1f,
            Y = -1f,
            Amp = 1.5f,
            Hz = 0.5f,
            Spacing = 2f,
            FadeIn = 0f,
            FadeOut = 180f,
            Fill = 0xFFFFFFE6,
            Shadow = 0x000000A6,
            ShadowPx = 3f,
            End = -1,
        };
        reason = null;
        // The quote-aware split keeps commas inside the quoted line; the quotes themselves are
        // removed.
        var arguments = SplitArguments(body);
        if (arguments.Count < 2)
        {
            return Fail("text(ms, \"line\"[, key=value…])", out reason);
        }
        if (!LyricTime(arguments[0], out text.Start))
        {
            return Fail("text time as ms or m:ss.mmm", out reason);
        }
        text.Value = arguments[1].Trim();
        if (text.Value.Length == 0)
        {
            return Fail("text with a non-empty line", out reason);
        }
        for (var at = 2; at < arguments.Count; at++)
        {
            var option = arguments[at];
            var equal = option.IndexOf('=');
            // Options without `=`, or with nothing before it, are skipped, and so are unknown
            // names and values that do not parse, leaving the defaults.
            if (equal <= 0)
            {
                continue;
            }
            var name = option.Substring(0, equal).Trim().ToLowerInvariant();
            var value = option.Substring(equal + 1).Trim();
            switch (name)
            {
                case "size":
                    if (Num(value, out var size)) text.Size = (float)size;
                    break;
                case "side":
                    // Only `right` and `center` are recognised; any other value places the text on
                    // side 0.
                    text.Side = value.Equals("right", StringComparison.OrdinalIgnoreCase)
                        ? 1
                        : value.Equals("center", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
                    break;
                case "x":
                    if (Num(value, out var x)) text.X = (float)x;
                    break;
                case "y":
                    if (Num(value, out var y)) text.Y = (float)y;
                    break;
                case "pos":
                    // This value has a comma of its own, so the option must be quoted to survive
                    // the split: `"pos=0.5,0.5"` gives X 0.5 and Y 0.5.
                    var pair = value.Split(',');
                    if (pair.Length >= 2 && Num(pair[0], out var px) && Num(pair[1], out var py))
                    {
                        text.X = (float)px;
                        text.Y = (float)py;
                    }
                    break;
                case "end":
                    if (LyricTime(value, out var end)) text.End = end;
                    break;
                case "amp":
                    if (Num(value, out var amp)) text.Amp = (float)amp;
                    break;
                case "hz":
                    if (Num(value, out var hz)) text.Hz = (float)hz;
                    break;
                case "spacing":
                    if (Num(value, out var spacing)) text.Spacing = (float)spacing;
                    break;
                case "fade":
                    // `fade` sets the fade out and `entry` the fade in.
                    if (Num(value, out var fade)) text.FadeOut = (float)fade;
                    break;
                case "entry":
                    if (Num(value, out var entry)) text.FadeIn = (float)entry;
                    break;
                case "shadowpx":
                    if (Num(value, out var shadowPx)) text.ShadowPx = (float)shadowPx;
                    break;
                case "fill":
                    if (Hex(value, out var fill)) text.Fill = fill;
                    break;
                case "shadow":
                    if (Hex(value, out var shadow)) text.Shadow = shadow;
                    break;
            }
        }
        return true;
    }

    /// <summary>Splits on commas outside double quotes; inside quotes a backslash escapes the next character.</summary>
    private static List<string> SplitArguments(string body)
    {
        var arguments = new List<string>();
        var current = new StringBuilder();
        var inside = false;
        for (var index = 0; index < body.Length; index++)
        {
            var c = body[index];
            // Inside quotes a backslash takes the next character literally; a backslash that is
            // the last character is kept as is.
            if (inside)
            {
                if (c == '\\' && index + 1 < body.Length)
                {
                    current.Append(body[++index]);
                }
                else if (c == '"')
                {
                    inside = false;
                }
                else
                {
                    current.Append(c);
                }
                continue;
            }
            // A quote only toggles quoting and is never kept, so `a"b,c"d` is one argument,
            // `ab,cd`.
            if (c == '"')
            {
                inside = true;
            }
            else if (c == ',')
            {
                arguments.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        // The last argument is always added, so an empty body gives one empty argument.
        arguments.Add(current.ToString());
        return arguments;
    }

    /// <summary>Accepts `258400`/`258400ms`, `m:ss.mmm`, or `m:ss:mmm`.</summary>
    private static bool LyricTime(string raw, out int ms)
    {
        ms = 0;
        if (raw == null)
        {
            return false;
        }
        // Full-width commas and parentheses are folded to ASCII before the checks below.
        var body = raw.Trim().ToLowerInvariant().Replace('，', ',').Replace('（', '(').Replace('）', ')');
        if (body.EndsWith("ms", StringComparison.Ordinal))
        {
            body = body.Substring(0, body.Length - 2).Trim();
        }
        var parts = body.Split(':');
        // Three parts read as minutes, seconds, milliseconds: `4:18:400` gives 258400.
        if (parts.Length == 3 && Num(parts[0], out var minute) && Num(parts[1], out var second) && Num(parts[2], out var milli))
        {
            ms = (int)Math.Round(minute * 60000.0 + second * 1000.0 + milli);
            return true;
        }
        // Two parts read as minutes and fractional seconds: `4:18.4` gives 258400.
        if (parts.Length == 2 && Num(parts[0], out minute) && Num(parts[1], out second))
        {
            ms = (int)Math.Round(minute * 60000.0 + second * 1000.0);
            return true;
        }
        if (parts.Length != 1 || !Num(body, out var value))
        {
            return false;
        }
        // A plain number is rounded: `258400.6` gives 258401.
        ms = (int)Math.Round(value);
        return true;
    }

    private static void FinishLyrics(List<SceneDirectives.Text> lyrics)
    {
        if (lyrics.Count == 0)
        {
            return;
        }
        // Lyrics are sorted by start so each one's natural end is the next one's start.
        lyrics.Sort((a, b) => a.Start.CompareTo(b.Start));
        for (var at = 0; at < lyrics.Count; at++)
        {
            var text = lyrics[at];
            // The last line lasts 6000 ms; an explicit end can only shorten. Starts 1000 and 4000
            // with the first end set to 3000 give 3000, with it set to 5000 give 4000.
            var end = at + 1 < lyrics.Count ? lyrics[at + 1].Start : text.Start + 6000;
            if (text.End > text.Start)
            {
                end = Math.Min(end, text.End);
            }
            text.End = end;
            lyrics[at] = text;
        }
    }

    private static bool Fail(string shape, out string reason)
    {
        // Every rule message reads as what the row should have looked like.
        reason = "expected " + shape;
        return false;
    }

    /// <summary>The part of a row that is actually an instruction: not blank, not a
    /// `#` comment, with any `//` comment and a trailing colon cut off.</summary>
    private static string Active(string raw)
    {
        var row = raw.Trim();
        // Only a `#` at the start of the trimmed row makes a comment row.
        if (row.Length == 0 || row[0] == '#')
        {
            return "";
        }
        // The row is cut at the first `//` even inside quotes; if that removes the closing
        // parenthesis, the row has no body and is skipped.
        var comment = row.IndexOf("//", StringComparison.Ordinal);
        if (comment >= 0)
        {
            row = row.Substring(0, comment).Trim();
        }
        // A trailing colon is dropped, so `timinggroup(fx):` reads like `timinggroup(fx)`.
        if (row.EndsWith(":", StringComparison.Ordinal))
        {
            row = row.Substring(0, row.Length - 1).Trim();
        }
        return row;
    }

    /// <summary>The group label from `timinggroup(label[, ...])`; its options may follow.</summary>
    private static string TimingGroupHeader(string raw)
    {
        var row = Active(raw);
        var open = row.IndexOf('(');
        var close = row.LastIndexOf(')');
        if (open <= 0 || close <= open)
        {
            return null;
        }
        if (!string.Equals(row.Substring(0, open).Trim(), "timinggroup", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var body = row.Substring(open + 1, close - open - 1);
        var comma = body.IndexOf(',');
        // The label is the text before the first comma, trimmed; an empty label counts as no
        // header.
        var name = (comma < 0 ? body : body.Substring(0, comma)).Trim();
        return name.Length == 0 ? null : name;
    }

    private static bool Int(string text, out int value)
    {
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }
        // A value that is not a plain integer is read as a double and truncated toward zero:
        // `12.9` gives 12, `1e3` gives 1000.
        var ok = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number);
        value = ok ? (int)number : 0;
        return ok;
    }

    /// <summary>
    /// Invariant culture, so only a dot marks decimals whatever the system locale.
    /// </summary>
    private static bool Num(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}

/*
 * Merges glyphs from a second TrueType font into a base font for the characters the base font does
 * not map, and lists the characters a font maps. Append parses both table directories and expands
 * the base font's loca, hmtx and cmap into arrays and a dictionary. It then copies each needed
 * patch glyph, and each component of a composite, onto the end of a copy of the base glyf. Last it
 * rebuilds loca, hmtx, maxp, hhea, head and a one-subtable cmap, and reassembles the file with
 * sorted tables and fresh checksums. Reads index raw arrays directly, so malformed input surfaces
 * as an exception that the two entry points turn into null or an empty set.
 */
using System;
using System.Collections.Generic;

namespace CustomSong;

internal static class FontMerge
{
    /// <summary>
    /// Any exception from AppendInner, such as an out-of-range read on a truncated font, becomes
    /// null. A null result means no merged font. When the patch adds no glyph, the caller gets the
    /// same baseFont array back, not a copy.
    /// </summary>
    internal static byte[]? Append(byte[] baseFont, byte[] patch)
    {
        try
        {
            return AppendInner(baseFont, patch);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The characters the font's cmap maps; none when the font is malformed.</summary>
    internal static ICollection<int> Characters(byte[] font)
    {
        try
        {
            var tables = ReadTables(font);
            byte[]? cmap = tables is null ? null : Slice(font, tables, Tag("cmap"));
            // Only codes with a nonzero glyph from the first non-empty usable format 4 subtable
            // appear here.
            return cmap is null ? Array.Empty<int>() : ReadCmap(cmap).Keys;
        }
        catch (Exception)
        {
            return Array.Empty<int>();
        }
    }

    // One entry of the font's table directory.
    private sealed class Table
    {
        /// <summary>
        /// Offset and Length are cast from 32-bit unsigned fields, so values of 2^31 or more turn
        /// negative and ReadTables rejects them.
        /// </summary>
        internal uint Tag;
        internal int Offset;
        internal int Length;
    }

    /// <summary>
    /// Reads the big-endian sfnt header: numTables at byte 4, then one 16-byte record per table
    /// from byte 12 (tag, checksum, offset, length). Returns null for another signature, a
    /// truncated directory or a table that runs past the file. A repeated tag keeps its last
    /// record, and table checksums are not checked.
    /// </summary>
    private static Dictionary<uint, Table>? ReadTables(byte[] font)
    {
        uint signature = U32(font, 0);
        if (signature != 0x00010000u && signature != 0x74727565u) return null; // TrueType
        int count = U16(font, 4);
        var tables = new Dictionary<uint, Table>(count);
        for (int i = 0; i < count; i++)
        {
            int at = 12 + i * 16;
            if (at + 16 > font.Length) return null;
            var table = new Table
            {
                Tag = U32(font, at),
                Offset = (int)U32(font, at + 8),
                Length = (int)U32(font, at + 12),
            };
            // The long addition keeps a large offset plus length from wrapping past int.MaxValue
            // and slipping under the file-length test.
            if (table.Offset < 0 || table.Length < 0
                || (long)table.Offset + table.Length > font.Length) return null;
            tables[table.Tag] = table;
        }
        return tables;
    }

    private static byte[]? AppendInner(byte[] baseFont, byte[] patch)
    {
        var baseTables = ReadTables(baseFont);
        var patchTables = ReadTables(patch);
        if (baseTables is null || patchTables is null) return null;

        // Slice returns null for an absent tag; the `!` only quiets the nullable warning, and the
        // test below does the rejecting.
        byte[] baseHead = Slice(baseFont, baseTables, Tag("head"))!;
        byte[] baseMaxp = Slice(baseFont, baseTables, Tag("maxp"))!;
        byte[] baseHhea = Slice(baseFont, baseTables, Tag("hhea"))!;
        byte[] baseGlyf = Slice(baseFont, baseTables, Tag("glyf"))!;
        byte[] baseLoca = Slice(baseFont, baseTables, Tag("loca"))!;
        byte[] baseHmtx = Slice(baseFont, baseTables, Tag("hmtx"))!;
        byte[] baseCmap = Slice(baseFont, baseTables, Tag("cmap"))!;
        if (baseHead == null || baseMaxp == null || baseHhea == null
            || baseGlyf == null || baseLoca == null || baseHmtx == null
            || baseCmap == null) return null;

        // numGlyphs sits at maxp byte 4, indexToLocFormat at head byte 50 (nonzero means 32-bit
        // loca offsets) and numberOfHMetrics at hhea byte 34.
        int baseGlyphs = U16(baseMaxp, 4);
        bool baseLong = U16(baseHead, 50) != 0;
        int baseMetrics = U16(baseHhea, 34);
        if (baseGlyphs <= 0 || baseMetrics <= 0 || baseMetrics > baseGlyphs)
        {
            return null;
        }
        // loca has one more entry than there are glyphs, so glyph i spans loca[i] to loca[i+1].
        // The short format stores half the offset: a stored 0x0010 becomes byte 32.
        var loca = new int[baseGlyphs + 1];
        for (int i = 0; i <= baseGlyphs; i++)
        {
            loca[i] = baseLong ? (int)U32(baseLoca, i * 4) : U16(baseLoca, i * 2) * 2;
        }
        // Sorted so that BuildCmap sees codes in ascending order when it groups them into runs.
        var charCode = new SortedDictionary<int, int>();
        // Keep the base font's original mapping for any character present in
        // both files, preserving the base font's glyphs.
        foreach (var mapping in ReadCmap(baseCmap)) charCode[mapping.Key] = mapping.Value;
        // Expands hmtx to one pair per glyph. The first numberOfHMetrics glyphs have advance and
        // lsb; the rest store only an lsb and reuse the last advance. With 2 long metrics, glyph 3
        // reads its lsb at 2*4 + 1*2 = 10.
        var metrics = new List<(int Advance, int Lsb)>(baseGlyphs);
        int advance = 0;
        for (int i = 0; i < baseGlyphs; i++)
        {
            if (i < baseMetrics)
            {
                advance = U16(baseHmtx, i * 4);
                metrics.Add((advance, (short)U16(baseHmtx, i * 4 + 2)));
            }
            else
            {
                int lsbAt = baseMetrics * 4 + (i - baseMetrics) * 2;
                int lsb = U16(baseHmtx, lsbAt);
                metrics.Add((advance, (short)lsb));
            }
        }

        byte[]? patchMaxp = Slice(patch, patchTables, Tag("maxp"));
        byte[]? patchHhea = Slice(patch, patchTables, Tag("hhea"));
        byte[]? patchHmtx = Slice(patch, patchTables, Tag("hmtx"));
        byte[]? patchGlyf = Slice(patch, patchTables, Tag("glyf"));
        byte[]? patchLoca = Slice(patch, patchTables, Tag("loca"));
        byte[]? patchHead = Slice(patch, patchTables, Tag("head"));
        byte[]? patchCmap = Slice(patch, patchTables, Tag("cmap"));
        if (patchMaxp == null || patchHhea == null || patchHmtx == null
            || patchGlyf == null || patchLoca == null || patchHead == null
            || patchCmap == null) return null;

        // Unlike the base counts these are not range-checked here; a bad count shows up as an
        // out-of-range read, which Append catches.
        int patchGlyphs = U16(patchMaxp, 4);
        bool patchLong = U16(patchHead, 50) != 0;
        int patchMetrics = U16(patchHhea, 34);
        var patchOffsets = new int[patchGlyphs + 1];
        for (int i = 0; i <= patchGlyphs; i++)
        {
            patchOffsets[i] = patchLong
                ? (int)U32(patchLoca, i * 4)
                : U16(patchLoca, i * 2) * 2;
        }

        // Starting from the whole base glyf keeps every base loca offset valid unchanged.
        var glyf = new List<byte>(baseGlyf);
        var added = new List<(int Offset, int Length, int Advance, int Lsb)>();
        // Each patch glyph is added once, under its new index.
        var placed = new Dictionary<int, int>();
        // Copies one patch glyph's bytes to the end of glyf, records its metrics and gives it the
        // index baseGlyphs plus its position in added. A glyph already placed returns its cached
        // index, so a component shared by several composites is copied once.
        int Place(int glyph)
        {
            if (placed.TryGetValue(glyph, out int index)) return index;
            int from = patchOffsets[glyph];
            int to = patchOffsets[glyph + 1];

            while ((glyf.Count & 3) != 0) glyf.Add(0);
            // The padding above makes each appended glyph start on a four-byte boundary. Because
            // loca later marks each glyph's end by the next start, the pad bytes count toward the
            // preceding glyph's span.
            int offset = glyf.Count;
            for (int i = from; i < to; i++) glyf.Add(patchGlyf[i]);

            int adv;
            // Glyphs past the patch's numberOfHMetrics take the last long metric's advance, as in
            // the base expansion above.
            if (glyph < patchMetrics)
            {
                adv = U16(patchHmtx, glyph * 4);
            }
            else
            {
                adv = patchMetrics > 0 ? U16(patchHmtx, (patchMetrics - 1) * 4) : 0;
            }
            // An empty glyph has no header to read, so its lsb is 0.
            int lsb = to > from ? (short)U16(patchGlyf, from + 2) : 0; // xMin of the glyph
            metrics.Add((adv, lsb));
            added.Add((offset, to - from, adv, lsb));
            // The index is cached before any components are placed, so a component chain that
            // leads back here gets this index instead of recursing again. With 100 base glyphs the
            // first added glyph gets 100.
            placed[glyph] = index = baseGlyphs + added.Count - 1;
            // A composite glyph (fewer than zero contours) names its components by patch index:
            // each component is added too and renamed to its new index. A component record is
            // flags, glyph, two arguments (words when flag 1) and an optional scale (flag 8), x
            // and y scales (flag 0x40) or a two-by-two (flag 0x80); flag 0x20 means another follows.
            if (to - from >= 10 && (short)U16(patchGlyf, from) < 0)
            {
                // Component records start after the 10-byte glyph header (contour count and
                // bounding box).
                int at = from + 10, flags;
                do
                {
                    flags = U16(patchGlyf, at);
                    // The recursive call appends the component after this glyph's bytes. Since
                    // this glyph was added to added first, the order of added still matches the
                    // order of bytes in glyf.
                    int component = Place(U16(patchGlyf, at + 2));
                    // Overwrites the copied component's big-endian glyph index, which sits 2 bytes
                    // into the record, with the new index.
                    glyf[offset + at - from + 2] = (byte)(component >> 8);
                    glyf[offset + at - from + 3] = (byte)component;
                    // Flags 0x0021 (word arguments, more to follow) with no scale advance by 4 + 4
                    // + 0 = 8 bytes to the next record.
                    at += 4 + ((flags & 1) != 0 ? 4 : 2)
                        + ((flags & 8) != 0 ? 2 : (flags & 0x40) != 0 ? 4 : (flags & 0x80) != 0 ? 8 : 0);
                } while ((flags & 0x20) != 0);
            }
            return index;
        }
        // A patch mapping is used only when the base lacks the code, the glyph is neither 0 nor
        // past numGlyphs, and its outline is non-empty.
        foreach (var mapping in ReadCmap(patchCmap))
        {
            int code = mapping.Key;
            int glyph = mapping.Value;
            if (charCode.ContainsKey(code)) continue;
            if (glyph <= 0 || glyph >= patchGlyphs) continue;
            if (patchOffsets[glyph + 1] <= patchOffsets[glyph]) continue;
            charCode[code] = Place(glyph);
        }
        // Nothing new was placed, so the input array itself is returned.
        if (added.Count == 0) return baseFont;

        // Entry baseGlyphs, the end of the last base glyph, becomes the start of the first added
        // glyph. Added glyphs at 4000 (length 50) and 4052 (length 30) after 100 base glyphs give
        // locaNew[100]=4000, [101]=4052, [102]=4082.
        var locaNew = new int[baseGlyphs + added.Count + 1];
        Array.Copy(loca, locaNew, loca.Length);
        for (int i = 0; i < added.Count; i++) locaNew[baseGlyphs + i] = added[i].Offset;
        int tail = added.Count - 1;
        locaNew[baseGlyphs + added.Count] = added[tail].Offset + added[tail].Length;

        // Every offset is written as 32 bits, which matches the long-format flag set in head
        // below.
        byte[] locaBytes = new byte[locaNew.Length * 4];
        for (int i = 0; i < locaNew.Length; i++) WriteU32(locaBytes, i * 4, (uint)locaNew[i]);

        // Each glyph gets a full advance and lsb pair, so numberOfHMetrics can be set to the glyph
        // count. The ushort cast keeps a negative lsb's two's-complement bits.
        byte[] hmtxBytes = new byte[metrics.Count * 4];
        for (int i = 0; i < metrics.Count; i++)
        {
            WriteU16(hmtxBytes, i * 4, (ushort)metrics[i].Advance);
            WriteU16(hmtxBytes, i * 4 + 2, (ushort)metrics[i].Lsb);
        }

        // Clones leave the base font's bytes untouched.
        byte[] maxpBytes = (byte[])baseMaxp.Clone();
        WriteU16(maxpBytes, 4, (ushort)metrics.Count);
        byte[] hheaBytes = (byte[])baseHhea.Clone();
        WriteU16(hheaBytes, 34, (ushort)metrics.Count);
        byte[] newHead = (byte[])baseHead.Clone();
        WriteU16(newHead, 50, 1);   // loca is now written in the long format
        WriteU32(newHead, 8, 0);    // clear the old checkSumAdjustment before reassembling
        byte[] cmapNew = BuildCmap(charCode);
        // BuildCmap returns null when the merged subtable would overflow its 16-bit length.
        if (cmapNew == null) return null;

        var tables = new Dictionary<uint, byte[]>();
        foreach (var entry in baseTables)
        {
            uint tag = entry.Key;
            // Tables tied to the old locations are rebuilt; DSIG is deliberately
            // not carried over, since a rewritten font could not keep it valid.
            if (tag == Tag("head") || tag == Tag("loca") || tag == Tag("glyf")
                || tag == Tag("hmtx") || tag == Tag("maxp") || tag == Tag("hhea")
                || tag == Tag("cmap") || tag == Tag("vhea") || tag == Tag("vmtx")
                || tag == Tag("DSIG")) continue;
            // Every other base table is copied byte for byte.
            tables[tag] = Slice(baseFont, entry.Value.Offset, entry.Value.Length)!;
        }
        tables[Tag("glyf")] = glyf.ToArray();
        tables[Tag("loca")] = locaBytes;
        tables[Tag("hmtx")] = hmtxBytes;
        tables[Tag("maxp")] = maxpBytes;
        tables[Tag("hhea")] = hheaBytes;
        tables[Tag("head")] = newHead;
        tables[Tag("cmap")] = cmapNew;
        return Assemble(tables);
    }

    // Reads the first usable format 4 subtable of a Windows Unicode BMP or a
    // Unicode platform record.
    private static Dictionary<int, int> ReadCmap(byte[] cmap)
    {
        var map = new Dictionary<int, int>();
        // numTables is at cmap byte 2, followed by 8-byte encoding records from byte 4: platform,
        // encoding and a subtable offset.
        int records = U16(cmap, 2);
        for (int i = 0; i < records; i++)
        {
            int at = 4 + i * 8;
            int platform = U16(cmap, at);
            int encoding = U16(cmap, at + 2);
            int table = (int)U32(cmap, at + 4);
            // Records whose subtable offset leaves no room for a format word, or whose subtable is
            // not format 4, are skipped.
            if (table + 2 > cmap.Length || U16(cmap, table) != 4) continue;
            if (platform == 3 && encoding == 1 || platform == 0)
            {
                ReadFormat4(cmap, table, map);
                // A subtable that yields nothing leaves the map empty, and the next matching
                // record is tried.
                if (map.Count > 0) return map;
            }
        }
        return map;
    }

    private static void ReadFormat4(byte[] cmap, int table, Dictionary<int, int> map)
    {
        // A format 4 subtable stores segCountX2 at byte 6 and then four parallel arrays: endCode
        // from byte 14, a 2-byte pad, startCode, idDelta and idRangeOffset.
        int segments = U16(cmap, table + 6) / 2;
        int endAt = table + 14;
        int startAt = endAt + segments * 2 + 2;
        int deltaAt = startAt + segments * 2;
        int rangeAt = deltaAt + segments * 2;
        // Nothing is read when there are no segments or the arrays would run past the cmap.
        if (segments <= 0 || rangeAt + segments * 2 > cmap.Length) return;
        for (int s = 0; s < segments; s++)
        {
            int end = U16(cmap, endAt + s * 2);
            int start = U16(cmap, startAt + s * 2);
            int delta = (short)U16(cmap, deltaAt + s * 2);
            int range = U16(cmap, rangeAt + s * 2);
            if (start > end) continue;
            for (int code = start; code <= end && code != 0x10000; code++)
            {
                int glyph;
                if (range == 0)
                {
                    // The delta is added modulo 65536: code 0x41 with delta -29 maps to glyph 36.
                    glyph = (code + delta) & 0xffff;
                }
                else
                {
                    // idRangeOffset counts bytes from its own entry, so a range of 8 on code
                    // start+1 reads the glyph word at that entry's address plus 8 plus 2.
                    int at = rangeAt + s * 2 + range + (code - start) * 2;
                    if (at + 2 > cmap.Length) continue;
                    glyph = U16(cmap, at);
                    if (glyph != 0) glyph = (glyph + delta) & 0xffff;
                }
                // Glyph 0 means unmapped, and the first mapping found for a code wins.
                if (glyph != 0 && !map.ContainsKey(code)) map[code] = glyph;
            }
        }
    }

    // One format 4 subtable, referenced from both a Unicode platform record and
    // a Windows Unicode BMP record.
    private static byte[]? BuildCmap(SortedDictionary<int, int> chars)
    {
        var usable = new List<KeyValuePair<int, int>>();
        foreach (var value in chars)
        {
            // Codes from 0xffff up are dropped, because format 4 holds only 16-bit codes and
            // 0xffff is kept for the terminator.
            if (value.Key >= 0 && value.Key < 0xffff) usable.Add(value);
        }
        // One segment per run of consecutive characters on consecutive glyphs (one delta maps
        // the run); the last segment is the mandatory 0xffff terminator.
        var runs = new List<(int Start, int End, int Glyph)>();
        foreach (var value in usable)
        {
            int last = runs.Count - 1;
            // Codes 0x41→5 and 0x42→6 join one run, since 5 + (0x42 - 0x41) = 6; 0x43→9 then
            // starts a new run.
            if (last >= 0 && runs[last].End + 1 == value.Key
                && runs[last].Glyph + value.Key - runs[last].Start == value.Value)
                runs[last] = (runs[last].Start, value.Key, runs[last].Glyph);
            else
                runs.Add((value.Key, value.Key, value.Value));
        }
        int segments = runs.Count + 1;
        int endAt = 14;
        int startAt = endAt + segments * 2 + 2;
        int deltaAt = startAt + segments * 2;
        int rangeAt = deltaAt + segments * 2;
        int length = rangeAt + segments * 2;
        // The subtable's length is a 16-bit field.
        if (length > 0xffff) return null;
        var sub = new byte[length];
        WriteU16(sub, 0, 4);
        WriteU16(sub, 2, (ushort)length);
        WriteU16(sub, 4, 0);
        WriteU16(sub, 6, (ushort)(segments * 2));
        int pow = 1;
        int bits = 0;
        // pow becomes the largest power of two not above the segment count. For 5 segments pow is
        // 4 and bits is 2, so searchRange is 8, entrySelector 2 and rangeShift 2.
        while (pow * 2 <= segments)
        {
            pow *= 2;
            bits++;
        }
        WriteU16(sub, 8, (ushort)(pow * 2));
        WriteU16(sub, 10, (ushort)bits);
        WriteU16(sub, 12, (ushort)(segments * 2 - pow * 2));
        for (int i = 0; i < runs.Count; i++)
        {
            int code = runs[i].Start;
            int glyph = runs[i].Glyph;
            WriteU16(sub, endAt + i * 2, (ushort)runs[i].End);
            WriteU16(sub, startAt + i * 2, (ushort)code);
            // The delta maps each code of the run straight to its glyph.
            WriteU16(sub, deltaAt + i * 2, (ushort)((glyph - code) & 0xffff));
            // A zero idRangeOffset makes readers use the delta alone.
            WriteU16(sub, rangeAt + i * 2, 0);
        }
        int terminal = runs.Count;
        WriteU16(sub, endAt + terminal * 2, 0xffff);
        WriteU16(sub, startAt + terminal * 2, 0xffff);
        // The terminator's delta of 1 maps code 0xffff to glyph 0.
        WriteU16(sub, deltaAt + terminal * 2, 1);
        WriteU16(sub, rangeAt + terminal * 2, 0);
        WriteU16(sub, endAt + terminal * 2 + 2, 0); // reserved pad

        // The cmap header (4 bytes) and two 8-byte encoding records take 20 bytes, and both
        // records point at the single subtable that follows them.
        var result = new byte[20 + length];
        WriteU16(result, 0, 0);  // version
        WriteU16(result, 2, 2);  // two encoding records
        WriteU16(result, 4, 0);  // Unicode platform
        WriteU16(result, 6, 3);
        WriteU32(result, 8, 20);
        WriteU16(result, 12, 3); // Windows Unicode BMP
        WriteU16(result, 14, 1);
        WriteU32(result, 16, 20);
        Array.Copy(sub, 0, result, 20, length);
        return result;
    }

    private static byte[] Assemble(Dictionary<uint, byte[]> tables)
    {
        var order = new List<uint>(tables.Keys);
        order.Sort(); // OpenType requires ascending tags
        int count = order.Count;
        // Same search fields as in BuildCmap, but in units of 16-byte table records. Nine tables
        // give pow 8 and bits 3, so searchRange is 128 and rangeShift 16.
        int bits = 0;
        int pow = 1;
        while (pow * 2 <= count)
        {
            pow *= 2;
            bits++;
        }
        // Table data starts after the 12-byte header and one 16-byte record per table.
        int at = 12 + count * 16;
        var offsets = new int[count];
        var lengths = new int[count];
        for (int i = 0; i < count; i++)
        {
            lengths[i] = tables[order[i]].Length;
            offsets[i] = at;
            // four byte padded tables
            at += (lengths[i] + 3) & ~3;
        }
        // The new array is zero-filled, so the gaps left by padding are already zero bytes.
        byte[] file = new byte[at];
        WriteU32(file, 0, 0x00010000);
        WriteU16(file, 4, (ushort)count);
        WriteU16(file, 6, (ushort)(pow * 16));
        WriteU16(file, 8, (ushort)bits);
        WriteU16(file, 10, (ushort)(count * 16 - pow * 16));
        for (int i = 0; i < count; i++)
        {
            byte[] table = tables[order[i]];
            int entry = 12 + i * 16;
            WriteU32(file, entry, order[i]);
            // Summing the unpadded table gives the same result as summing its zero-padded form,
            // because Checksum fills the last partial word with zeros.
            WriteU32(file, entry + 4, Checksum(table));
            WriteU32(file, entry + 8, (uint)offsets[i]);
            WriteU32(file, entry + 12, (uint)lengths[i]);
            Array.Copy(table, 0, file, offsets[i], table.Length);
        }

        // checkSumAdjustment belongs to head and makes the whole file sum to a
        // fixed constant.
        int head = -1;
        for (int i = 0; i < count; i++)
        {
            if (order[i] == Tag("head")) head = offsets[i];
        }
        if (head >= 0)
        {
            // head's checkSumAdjustment was zeroed before assembly, so this sum leaves it out. The
            // uint subtraction wraps, making the file total the constant.
            WriteU32(file, head + 8, 0xB1B0AFBA - Checksum(file));
        }
        return file;
    }

    /// <summary>
    /// Adds big-endian 32-bit words, filling a final partial word with zeros; the sum wraps modulo
    /// 2^32.
    /// </summary>
    private static uint Checksum(byte[] data)
    {
        uint sum = 0;
        for (int at = 0; at < data.Length; at += 4)
        {
            uint value = 0;
            for (int k = 0; k < 4; k++)
            {
                value = (value << 8) | (uint)(at + k < data.Length ? data[at + k] : 0);
            }
            sum += value;
        }
        return sum;
    }

    /// <summary>
    /// Packs the first four characters big-endian, the same order used by the tags in the table
    /// directory.
    /// </summary>
    private static uint Tag(string text)
    {
        uint value = 0;
        for (int i = 0; i < 4; i++) value = (value << 8) | text[i];
        return value;
    }

    private static byte[]? Slice(byte[] data, Dictionary<uint, Table> tables, uint tag)
    {
        if (!tables.TryGetValue(tag, out Table? entry)) return null;
        return Slice(data, entry.Offset, entry.Length);
    }

    private static byte[] Slice(byte[] data, int offset, int length)
    {
        var result = new byte[length];
        Array.Copy(data, offset, result, 0, length);
        return result;
    }

    /// <summary>
    /// OpenType data is big-endian, unlike the little-endian ICP1 readers and writers.
    /// </summary>
    private static int U16(byte[] data, int offset) => (data[offset] << 8) | data[offset + 1];
    private static uint U32(byte[] data, int offset)
        => ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16)
           | ((uint)data[offset + 2] << 8) | data[offset + 3];
    private static void WriteU16(byte[] data, int offset, ushort value)
    {
        data[offset] = (byte)(value >> 8);
        data[offset + 1] = (byte)value;
    }
    private static void WriteU32(byte[] data, int offset, uint value)
    {
        data[offset] = (byte)(value >> 24);
        data[offset + 1] = (byte)(value >> 16);
        data[offset + 2] = (byte)(value >> 8);
        data[offset + 3] = (byte)value;
    }
}

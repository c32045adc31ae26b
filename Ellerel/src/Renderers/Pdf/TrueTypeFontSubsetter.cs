using System.Text;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Builds a subset of a TrueType font containing only the requested glyphs
/// (plus their composite-glyph dependencies). PDF rendering embeds the
/// subset instead of the full font.
/// </summary>
/// <remarks>
/// The output is a TrueType font file containing these tables: head, hhea,
/// hmtx, maxp, glyf, loca (long format), cmap (format 12, (3,10)) and post
/// (format 3, no per-glyph names). The tables listed in
/// <see cref="PassthroughTables"/> are copied unchanged when the source
/// font has them; every other table is dropped.
/// </remarks>
internal static class TrueTypeFontSubsetter
{
    /// <summary>
    /// Tables that are copied verbatim from the source font when present.
    /// </summary>
    private static readonly string[] PassthroughTables = { "OS/2", "name", "cvt ", "fpgm", "prep", "gasp" };

    /// <summary>
    /// Produces a subset and the old-gid → new-gid map the PDF writer uses
    /// to shape text against the new font. GID 0 (the missing glyph) is
    /// always retained at new GID 0.
    /// </summary>
    public static (byte[] Subset, IReadOnlyDictionary<ushort, ushort> OldToNew) Subset(
        byte[] font,
        IReadOnlyCollection<ushort> usedGids,
        IReadOnlyDictionary<ushort, uint> gidToCodepoint)
    {
        // Table tags are read as four ASCII characters, so tag keys keep their trailing spaces
        // (for example "cvt "). A font without maxp, head, loca, glyf, hmtx, hhea or post throws
        // KeyNotFoundException at one of the lookups below.
        var tables = ReadTableDirectory(font);
        // maxp.numGlyphs sits at byte 4 of the maxp table.
        int numGlyphs = ReadUInt16(font, tables["maxp"].Offset + 4);
        // head.indexToLocFormat sits at byte 50 of the head table; 1 means 32-bit loca offsets and
        // 0 means 16-bit halved offsets.
        bool longLoca = ReadInt16(font, tables["head"].Offset + 50) == 1;
        var loca = ReadLoca(font, tables["loca"], numGlyphs, longLoca);
        var glyf = tables["glyf"].Offset;

        var closure = ComputeClosure(font, glyf, loca, usedGids, numGlyphs);
        // Sorting makes new GIDs follow old GID order. Since the closure always holds GID 0 and 0
        // is the smallest key, the missing glyph always lands at new GID 0.
        var sortedOldGids = closure.OrderBy(g => g).ToArray();
        var oldToNew = new Dictionary<ushort, ushort>();
        for (int i = 0; i < sortedOldGids.Length; i++)
        {
            oldToNew[sortedOldGids[i]] = (ushort)i;
        }

        // Every table built below is indexed by the same sortedOldGids order, so new GID i is row
        // i in glyf/loca and in hmtx.
        var (newGlyf, newLoca) = BuildGlyfAndLoca(font, glyf, loca, sortedOldGids, oldToNew);
        var locaEncoded = EncodeLoca(newLoca);
        var hmtx = BuildHmtx(font, tables, sortedOldGids);
        var head = PatchHead(font, tables["head"]);
        var maxp = PatchMaxp(font, tables["maxp"], sortedOldGids.Length);
        var hhea = PatchHhea(font, tables["hhea"], sortedOldGids.Length);
        // This builds a fresh post table, so glyph names from the source are never carried over.
        var post = BuildPostV3(font, tables["post"]);
        // Every key in gidToCodepoint must be in the closure, or the oldToNew lookup in BuildCmap
        // throws KeyNotFoundException.
        var cmap = BuildCmap(gidToCodepoint, oldToNew);

        var result = new Dictionary<string, byte[]>
        {
            ["head"] = head,
            ["hhea"] = hhea,
            ["hmtx"] = hmtx,
            ["maxp"] = maxp,
            ["post"] = post,
            ["glyf"] = newGlyf,
            ["loca"] = locaEncoded,
            ["cmap"] = cmap,
        };

        // Passthrough tables are copied byte for byte, so any glyph-count-dependent data inside
        // them keeps its original values.
        foreach (var tag in PassthroughTables)
        {
            if (tables.TryGetValue(tag, out var entry))
            {
                result[tag] = font[entry.Offset..(entry.Offset + entry.Length)];
            }
        }

        return (AssembleSfnt(result), oldToNew);
    }

    /// <summary>
    /// cmap with one (3,10) format 12 subtable holding one group per
    /// codepoint, each mapping that codepoint to its glyph's new GID.
    /// Groups are sorted by codepoint.
    /// </summary>
    private static byte[] BuildCmap(IReadOnlyDictionary<ushort, uint> gidToCodepoint, Dictionary<ushort, ushort> oldToNew)
    {
        // Codepoints are ordered ascending because format 12 groups must be sorted by
        // startCharCode.
        var pairs = gidToCodepoint
            .Select(kv => (Codepoint: kv.Value, NewGid: oldToNew[kv.Key]))
            .OrderBy(g => g.Codepoint)
            .ToArray();

        var entriesInSegment = pairs.Length;
        // A format 12 subtable has a 16-byte header plus 12 bytes per group. For example, 3
        // codepoints give 16 + 36 = 52 bytes, and 64 bytes in total once the 12-byte cmap header
        // and encoding record are added.
        int subtableLength = 16 + entriesInSegment * 12;

        var cmap = new byte[12 + subtableLength];
        WriteUInt16(cmap, 0, 0);          // version
        WriteUInt16(cmap, 2, 1);          // numTables
        WriteUInt16(cmap, 4, 3);          // platform id (Microsoft)
        WriteUInt16(cmap, 6, 10);         // encoding id (Unicode full repertoire)
        WriteUInt32(cmap, 8, 12);         // subtable offset

        int sub = 12;
        WriteUInt16(cmap, sub, 12);       // format
        WriteUInt16(cmap, sub + 2, 0);    // reserved
        WriteUInt32(cmap, sub + 4, (uint)subtableLength);
        WriteUInt32(cmap, sub + 8, 0);    // language
        WriteUInt32(cmap, sub + 12, (uint)entriesInSegment);

        int pos = sub + 16;
        foreach (var (codepoint, gid) in pairs)
        {
            // Start and end are the same codepoint, so each group maps exactly one character.
            WriteUInt32(cmap, pos, codepoint);
            WriteUInt32(cmap, pos + 4, codepoint);
            WriteUInt32(cmap, pos + 8, gid);
            pos += 12;
        }

        return cmap;

    }

    private static HashSet<ushort> ComputeClosure(byte[] font, int glyfOffset, uint[] loca, IEnumerable<ushort> usedGids, int numGlyphs)
    {
        // GID 0 is seeded first, so it survives even when usedGids is empty.
        var closure = new HashSet<ushort> { 0 };
        foreach (var gid in usedGids)
        {
            // GIDs at or past numGlyphs have no loca entry and are silently dropped rather than
            // causing an index out of range.
            if (gid < numGlyphs)
            {
                closure.Add(gid);
            }
        }

        var queue = new Queue<ushort>(closure);
        while (queue.Count > 0)
        {
            var gid = queue.Dequeue();
            foreach (var component in ReadComponentGids(font, glyfOffset, loca, gid))
            {
                // HashSet.Add returns false for a GID already seen. Each glyph is therefore queued
                // at most once, which stops the walk even if composites reference each other in a
                // cycle.
                if (component < numGlyphs && closure.Add(component))
                {
                    queue.Enqueue(component);
                }
            }
        }

        return closure;
    }

    /// <summary>Returns referenced component GIDs for a composite glyph (empty for simple glyphs / empty slots).</summary>
    private static List<ushort> ReadComponentGids(byte[] font, int glyfOffset, uint[] loca, ushort gid)
    {
        var components = new List<ushort>();
        uint start = loca[gid];
        // An empty glyph slot has the same loca offset as the next glyph, so a zero-length range
        // has no components.
        if (loca[gid + 1] <= start)
        {
            return components;
        }

        int entry = glyfOffset + (int)start;
        // numberOfContours is the first int16 of a glyph; a negative value marks a composite
        // glyph.
        if (ReadInt16(font, entry) >= 0)
        {
            return components;
        }

        // Component records start after the 10-byte glyph header, which holds numberOfContours
        // plus the xMin, yMin, xMax and yMax bounds.
        int pos = entry + 10;
        ushort flags;
        do
        {
            flags = ReadUInt16(font, pos);
            ushort componentGid = ReadUInt16(font, pos + 2);
            components.Add(componentGid);

            // Each record is flags (2) + glyphIndex (2) + two arguments of 1 byte each or 2 bytes
            // each, so 6 or 8 bytes before any scale data.
            int advance = 4 + ((flags & 0x0001) != 0 ? 4 : 2); // ARG_1_AND_2_ARE_WORDS
            // The three transform flags are checked in this order, and at most one of them adds 2,
            // 4 or 8 bytes of F2Dot14 values.
            if ((flags & 0x0008) != 0)       // WE_HAVE_A_SCALE
                advance += 2;
            else if ((flags & 0x0040) != 0)  // WE_HAVE_AN_X_AND_Y_SCALE
                advance += 4;
            else if ((flags & 0x0080) != 0)  // WE_HAVE_A_TWO_BY_TWO
                advance += 8;
            pos += advance;
        }
        while ((flags & 0x0020) != 0);       // MORE_COMPONENTS

        return components;
    }

    /// <summary>
    /// Packs the kept glyphs into a new glyf blob (each glyph padded to an
    /// even length) and rewrites every composite glyph's component GIDs
    /// through the old → new GID map.
    /// </summary>
    private static (byte[] Glyf, uint[] Loca) BuildGlyfAndLoca(byte[] font, int glyfOffset, uint[] locaOriginal, ushort[] sortedOldGids, Dictionary<ushort, ushort> oldToNew)
    {
        using var output = new MemoryStream();
        var newLoca = new uint[sortedOldGids.Length + 1];
        for (int i = 0; i < sortedOldGids.Length; i++)
        {
            var gid = sortedOldGids[i];
            uint start = locaOriginal[gid];
            uint end = locaOriginal[gid + 1];
            // For an empty glyph this offset equals the next glyph's offset, so its loca range has
            // zero length.
            newLoca[i] = (uint)output.Position;
            if (end > start)
            {
                // The range operator copies the glyph bytes, so rewriting component GIDs does not
                // change the source font array.
                var glyphData = font[(glyfOffset + (int)start)..(glyfOffset + (int)end)];
                RewriteComponentGidsIfComposite(glyphData, oldToNew);
                output.Write(glyphData, 0, glyphData.Length);
                // An odd-length glyph gets one zero byte of padding, so every offset stays even.
                if (glyphData.Length % 2 != 0)
                {
                    output.WriteByte(0);
                }
            }
        }
        // loca always holds numGlyphs + 1 entries; the last one marks the end of the final glyph.
        newLoca[sortedOldGids.Length] = (uint)output.Position;
        return (output.ToArray(), newLoca);
    }

    private static void RewriteComponentGidsIfComposite(byte[] glyphData, Dictionary<ushort, ushort> oldToNew)
    {
        if (ReadInt16(glyphData, 0) >= 0)
        {
            return;
        }

        // This walk must match ReadComponentGids record for record: same 10-byte header skip and
        // same size rules.
        int pos = 10;
        ushort flags;
        do
        {
            flags = ReadUInt16(glyphData, pos);
            ushort componentGid = ReadUInt16(glyphData, pos + 2);
            // The closure already holds every in-range component. Only a component GID at or past
            // the source numGlyphs is missing from the map, and it falls back to GID 0.
            WriteUInt16(glyphData, pos + 2, oldToNew.TryGetValue(componentGid, out var newGid) ? newGid : (ushort)0);

            int advance = 4 + ((flags & 0x0001) != 0 ? 4 : 2);
            if ((flags & 0x0008) != 0)
                advance += 2;
            else if ((flags & 0x0040) != 0)
                advance += 4;
            else if ((flags & 0x0080) != 0)
                advance += 8;
            pos += advance;
        }
        while ((flags & 0x0020) != 0);
    }

    /// <summary>
    /// Rewrites the global hmtx table to carry one longHorMetric per
    /// retained glyph (numberOfHMetrics shrinks to match numGlyphs). Glyphs
    /// that originally sat past the metrics array reused the final
    /// metric's advanceWidth with their own LSB — that pattern is
    /// synthesized as a proper longHorMetric here so every retained entry
    /// has explicit width + LSB.
    /// </summary>
    private static byte[] BuildHmtx(byte[] font, Dictionary<string, (int Offset, int Length)> tables, ushort[] sortedOldGids)
    {
        int hmtxOffset = tables["hmtx"].Offset;
        // hhea.numberOfHMetrics sits at byte 34 of the hhea table.
        int numberOfHMetricsOriginal = ReadUInt16(font, tables["hhea"].Offset + 34);

        (ushort Advance, short Lsb) Metric(ushort gid)
        {
            if (gid < numberOfHMetricsOriginal)
            {
                int p = hmtxOffset + gid * 4;
                return (ReadUInt16(font, p), ReadInt16(font, p + 2));
            }

            // For example, with numberOfHMetrics = 100, GID 105 takes its advance from entry 99
            // and its LSB from offset 100 * 4 + 5 * 2 = 410 into hmtx.
            int baseIndex = hmtxOffset + (numberOfHMetricsOriginal - 1) * 4;
            ushort advance = ReadUInt16(font, baseIndex);
            int lsbIndex = hmtxOffset + numberOfHMetricsOriginal * 4 + (gid - numberOfHMetricsOriginal) * 2;
            return (advance, ReadInt16(font, lsbIndex));
        }

        var result = new byte[sortedOldGids.Length * 4];
        for (int i = 0; i < sortedOldGids.Length; i++)
        {
            var (advance, lsb) = Metric(sortedOldGids[i]);
            WriteUInt16(result, i * 4, advance);
            WriteInt16(result, i * 4 + 2, lsb);
        }

        return result;
    }

    private static byte[] PatchHead(byte[] font, (int Offset, int Length) headTable)
    {
        byte[] head = font[headTable.Offset..(headTable.Offset + headTable.Length)];
        WriteUInt32(head, 8, 0);  // spec: checkSumAdjustment must be 0 before recomputation
        // This must stay in step with EncodeLoca, which always writes 4-byte offsets.
        WriteInt16(head, 50, 1);  // indexToLocFormat: loca is always written in long format
        return head;
    }

    private static byte[] PatchMaxp(byte[] font, (int Offset, int Length) maxpTable, int newNumGlyphs)
    {
        byte[] maxp = font[maxpTable.Offset..(maxpTable.Offset + maxpTable.Length)];
        WriteUInt16(maxp, 4, (ushort)newNumGlyphs);
        return maxp;
    }

    private static byte[] PatchHhea(byte[] font, (int Offset, int Length) hheaTable, int newNumberOfHMetrics)
    {
        byte[] hhea = font[hheaTable.Offset..(hheaTable.Offset + hheaTable.Length)];
        // numberOfHMetrics equals the new glyph count because BuildHmtx writes one full metric per
        // retained glyph.
        WriteUInt16(hhea, 34, (ushort)newNumberOfHMetrics);
        return hhea;
    }

    /// <summary>
    /// Format 3 post table: the source's 32-byte header with the version
    /// set to 3.0, so no per-glyph names are carried.
    /// </summary>
    private static byte[] BuildPostV3(byte[] font, (int Offset, int Length) postTable)
    {
        var post = new byte[32];
        // Math.Min stops the copy at the source length; if the source post table is shorter than
        // 32 bytes, the rest of the header stays zero.
        Array.Copy(font, postTable.Offset, post, 0, Math.Min(32, postTable.Length));
        WriteUInt32(post, 0, 0x00030000);
        return post;
    }

    private static Dictionary<string, (int Offset, int Length)> ReadTableDirectory(byte[] font)
    {
        ushort numTables = ReadUInt16(font, 4);
        var result = new Dictionary<string, (int, int)>(numTables);
        for (int i = 0; i < numTables; i++)
        {
            // The directory starts after the 12-byte offset table. Each 16-byte record holds tag,
            // checksum, offset and length; the checksum is not read. If a tag appears twice, the
            // later record wins.
            int offset = 12 + i * 16;
            string tag = Encoding.ASCII.GetString(font, offset, 4);
            int tableOffset = (int)ReadUInt32(font, offset + 8);
            int length = (int)ReadUInt32(font, offset + 12);
            result[tag] = (tableOffset, length);
        }

        return result;
    }

    private static uint[] ReadLoca(byte[] font, (int Offset, int Length) locaTable, int numGlyphs, bool longFormat)
    {
        var loca = new uint[numGlyphs + 1];
        for (int i = 0; i <= numGlyphs; i++)
        {
            loca[i] = longFormat
                ? ReadUInt32(font, locaTable.Offset + i * 4)
                : (uint)(ReadUInt16(font, locaTable.Offset + i * 2) * 2);
        }

        return loca;
    }

    /// <summary>
    /// Encodes offsets in long loca format. Long format is always used,
    /// whatever the size of the subset glyf table.
    /// </summary>
    private static byte[] EncodeLoca(uint[] loca)
    {
        var encoded = new byte[loca.Length * 4];
        for (int i = 0; i < loca.Length; i++)
        {
            WriteUInt32(encoded, i * 4, loca[i]);
        }

        return encoded;
    }

    /// <summary>
    /// Writes tables in tag-sorted order (required by the TrueType spec)
    /// with per-table 4-byte padding and computes both the per-table and
    /// head.checkSumAdjustment checksums. The adjustment constant is the
    /// spec's value for "the entire font file sums to 0xB1B0AFBA".
    /// </summary>
    private static byte[] AssembleSfnt(Dictionary<string, byte[]> tables)
    {
        var tags = tables.Keys.OrderBy(t => t, StringComparer.Ordinal).ToArray();
        int numTables = tags.Length;
        int entrySelector = 0;
        // entrySelector = floor(log2(numTables)). For example, 14 tables give entrySelector 3,
        // searchRange 128 and rangeShift 14 * 16 - 128 = 96.
        while ((1 << (entrySelector + 1)) <= numTables)
        {
            entrySelector++;
        }

        int searchRange = (1 << entrySelector) * 16;
        int rangeShift = numTables * 16 - searchRange;
        int directoryLength = 12 + numTables * 16;

        var directory = new List<(string Tag, int Offset, int Length)>();
        int offset = directoryLength;
        foreach (var tag in tags)
        {
            var table = tables[tag];
            directory.Add((tag, offset, table.Length));
            // Each table starts on a 4-byte boundary. The padding bytes stay zero because the
            // output array is freshly allocated.
            int padded = (table.Length + 3) & ~3;
            offset += padded;
        }

        var output = new byte[offset];
        WriteUInt32(output, 0, 0x00010000);
        WriteUInt16(output, 4, (ushort)numTables);
        WriteUInt16(output, 6, (ushort)searchRange);
        WriteUInt16(output, 8, (ushort)entrySelector);
        WriteUInt16(output, 10, (ushort)rangeShift);

        for (int i = 0; i < directory.Count; i++)
        {
            var (tag, tableOffset, length) = directory[i];
            var table = tables[tag];
            Array.Copy(table, 0, output, tableOffset, table.Length);
            int entry = 12 + i * 16;
            Encoding.ASCII.GetBytes(tag, 0, 4, output, entry);
            WriteUInt32(output, entry + 4, CalcTableChecksum(table));
            WriteUInt32(output, entry + 8, (uint)tableOffset);
            WriteUInt32(output, entry + 12, (uint)length);
        }

        if (tables.TryGetValue("head", out var headOriginal))
        {
            var (_, headOffset, _) = directory.First(d => d.Tag == "head");
            // The whole-file sum is taken while head.checkSumAdjustment is still 0, as PatchHead
            // left it.
            uint whole = CalcTableChecksum(output);
            uint adjustment = 0xB1B0AFBA - whole;
            WriteUInt32(output, headOffset + 8, adjustment);

            // The head table checksum counts checkSumAdjustment as 0, as the spec says, so the
            // directory keeps the value the whole-file sum saw.
            var headWithAdj = new byte[headOriginal.Length];
            Array.Copy(output, headOffset, headWithAdj, 0, headOriginal.Length);
            WriteUInt32(headWithAdj, 8, 0);
            int headDirIndex = Array.IndexOf(tags, "head");
            int headDirEntry = 12 + headDirIndex * 16;
            WriteUInt32(output, headDirEntry + 4, CalcTableChecksum(headWithAdj));
        }

        return output;
    }

    private static uint CalcTableChecksum(byte[] table)
    {
        uint sum = 0;
        // The tail is zero-padded to a whole 32-bit word, so a 5-byte table is summed as two
        // big-endian words.
        int nLongs = (table.Length + 3) / 4;
        for (int i = 0; i < nLongs; i++)
        {
            uint word = 0;
            for (int j = 0; j < 4; j++)
            {
                int idx = i * 4 + j;
                byte b = idx < table.Length ? table[idx] : (byte)0;
                word = (word << 8) | b;
            }

            // The sum wraps modulo 2^32, because unchecked arithmetic is the C# default.
            sum += word;
        }

        return sum;
    }

    /// <summary>
    /// All font data is big-endian, so the high byte comes first.
    /// </summary>
    private static ushort ReadUInt16(byte[] b, int offset) => (ushort)((b[offset] << 8) | b[offset + 1]);
    private static short ReadInt16(byte[] b, int offset) => (short)((b[offset] << 8) | b[offset + 1]);
    private static uint ReadUInt32(byte[] b, int offset) => ((uint)b[offset] << 24) | ((uint)b[offset + 1] << 16) | ((uint)b[offset + 2] << 8) | b[offset + 3];
    private static void WriteUInt16(byte[] b, int offset, ushort value)
    {
        b[offset] = (byte)(value >> 8);
        b[offset + 1] = (byte)value;
    }
    private static void WriteInt16(byte[] b, int offset, short value) => WriteUInt16(b, offset, unchecked((ushort)value));
    private static void WriteUInt32(byte[] b, int offset, uint value)
    {
        b[offset] = (byte)(value >> 24);
        b[offset + 1] = (byte)(value >> 16);
        b[offset + 2] = (byte)(value >> 8);
        b[offset + 3] = (byte)value;
    }
}

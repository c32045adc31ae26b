using System.Buffers;
using System.Globalization;
using System.Text;
using Ellerel.Fonts;
using Ellerel.Layout;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Emits the standard PDF structure for one embedded (Identity-H, subset) font:
/// a Type0 font dictionary referencing a CIDFontType2 descendant with /W (widths),
/// /CIDToGIDMap (identity encoding so the content stream can carry the ORIGINAL
/// font glyph ids as CIDs), /FontDescriptor metrics, the subset font program,
/// and a /ToUnicode CMap for copy-paste and accessibility.
/// PdfFontEmbedder — objects 6 per font: Font, CIDFont,
/// FontDescriptor, FontFile2, ToUnicode, CIDToGIDMap
/// </summary>
internal static class PdfFontEmbedder
{
    /// <summary>
    /// Embed writes exactly this many consecutive objects starting at firstObjectId;
    /// PdfObjectLayout reserves ranges with this constant, so it must change together with the ids
    /// assigned in Embed.
    /// </summary>
    public const int OBJECTS_PER_FONT = 6;

    public static void Embed(PdfObjectWriter writer, LoadedFont font, int firstObjectId, PdfEncryptor? encryptor = null)
    {
        var fontObjectId = firstObjectId;
        var cidFontObjectId = firstObjectId + 1;
        var descriptorObjectId = firstObjectId + 2;
        var fontFileObjectId = firstObjectId + 3;
        var toUnicodeObjectId = firstObjectId + 4;
        var cidToGidObjectId = firstObjectId + 5;

        // The subsetter renumbers glyphs, so the old-to-new map it returns is what keeps
        // content-stream glyph ids usable through the CIDToGIDMap built below.
        var (subset, oldGidToNewGid) = TrueTypeFontSubsetter.Subset(
            font.RawBytes, font.UsedGidToWidth1000.Keys, SingleCodepointGlyphs(font));

        writer.WriteObject(fontObjectId,
            $"<< /Type /Font /Subtype /Type0 /BaseFont /{font.PostScriptName} /Encoding /Identity-H " +
            $"/DescendantFonts [{cidFontObjectId} 0 R] /ToUnicode {toUnicodeObjectId} 0 R >>");

        // /W: individual "gid [width]" runs over the USED glyphs (identity GIDs).
        var widthArray = string.Join(' ',
            font.UsedGidToWidth1000.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} [{kv.Value}]"));

        // Under encryption the CIDSystemInfo strings go through the encryptor like every other
        // string; plain literals would be misread once a reader decrypts them.
        var registry = encryptor == null ? "(Adobe)" : encryptor.EncryptAsciiString("Adobe");
        var ordering = encryptor == null ? "(Identity)" : encryptor.EncryptAsciiString("Identity");

        writer.WriteObject(cidFontObjectId,
            $"<< /Type /Font /Subtype /CIDFontType2 /BaseFont /{font.PostScriptName} " +
            $"/CIDSystemInfo << /Registry {registry} /Ordering {ordering} /Supplement 0 >> " +
            $"/FontDescriptor {descriptorObjectId} 0 R /DW 0 /W [{widthArray}] /CIDToGIDMap {cidToGidObjectId} 0 R >>");

        var metrics = font.Descriptor;

        writer.WriteObject(descriptorObjectId,
            $"<< /Type /FontDescriptor /FontName /{font.PostScriptName} /Flags {metrics.Flags} " +
            $"/FontBBox [{metrics.FontBBox[0]} {metrics.FontBBox[1]} {metrics.FontBBox[2]} {metrics.FontBBox[3]}] " +
            $"/ItalicAngle {PdfSyntax.FormatNumber(metrics.ItalicAngle)} /Ascent {metrics.Ascent} /Descent {metrics.Descent} " +
            $"/CapHeight {metrics.CapHeight} /StemV {metrics.StemV} /MissingWidth {metrics.MissingWidth} " +
            $"/FontFile2 {fontFileObjectId} 0 R >>");

        // Compression comes before encryption, because a reader decrypts first and inflates
        // second; /Length must be the size of the final encrypted bytes.
        var compressedFont = Encrypt(encryptor, PdfSyntax.DeflateCompress(subset));

        // /Length1 is the uncompressed subset size, while /Length is the stored byte count.
        writer.WriteStreamObject(fontFileObjectId,
            $"<< /Filter /FlateDecode /Length {compressedFont.Length} /Length1 {subset.Length} >>",
            compressedFont);

        var compressedCMap = Encrypt(encryptor, PdfSyntax.DeflateCompress(Encoding.ASCII.GetBytes(
            BuildToUnicodeCmap(font))));

        writer.WriteStreamObject(toUnicodeObjectId,
            $"<< /Filter /FlateDecode /Length {compressedCMap.Length} >>", compressedCMap);

        // This map is indexed by the original glyph id, so its size follows the largest used id
        // and not the subset glyph count.
        var compressedMap = Encrypt(encryptor, PdfSyntax.DeflateCompress(BuildCidToGidMap(font, oldGidToNewGid)));

        writer.WriteStreamObject(cidToGidObjectId,
            $"<< /Filter /FlateDecode /Length {compressedMap.Length} >>", compressedMap);
    }

    private static byte[] Encrypt(PdfEncryptor? encryptor, byte[] data)
    {
        return encryptor != null ? encryptor.EncryptBytes(data) : data;
    }

    /// <summary>
    /// For a 1:1 codepoint<->glyph mapping (the common, unshaped case) the
    /// ToUnicode CMap alone is sufficient; ligature/shaped glyphs simply lack
    /// an entry and are skipped above.
    /// </summary>
    private static Dictionary<ushort, uint> SingleCodepointGlyphs(LoadedFont font)
    {
        var map = new Dictionary<ushort, uint>();

        // Only glyphs whose text is exactly one Unicode scalar (a surrogate pair counts as one)
        // are passed to the subsetter; multi-character glyph texts still get ToUnicode entries.
        foreach (var (glyphId, text) in font.UsedGidToText)
        {
            if (Rune.DecodeFromUtf16(text.AsSpan(), out var rune, out var consumed) == OperationStatus.Done
                && consumed == text.Length)
            {
                map[glyphId] = (uint)rune.Value;
            }
        }

        return map;
    }

    /// <summary>
    /// Identity mapping table for the subset: new GID i ->contents[i*2..i*2+1]
    /// holds the subset's NEW GID for CID i, so each content-stream glyph id
    /// still renders the right outline after subsetting renumbers glyphs.
    /// </summary>
    private static byte[] BuildCidToGidMap(LoadedFont font, IReadOnlyDictionary<ushort, ushort> oldGidToNewGid)
    {
        // With no used glyphs the map is one two-byte entry rather than an empty stream. Otherwise
        // its size is (maxGid + 1) * 2, e.g. 100 gives 202 bytes.
        var maxGid = font.UsedGidToWidth1000.Keys.Count == 0 ? 0 : font.UsedGidToWidth1000.Keys.Max();
        var data = new byte[(maxGid + 1) * 2];

        // Each entry is the new GID stored big-endian at byte 2*oldGid; unused CIDs stay zero. The
        // indexer throws if the subsetter returned no entry for a used glyph.
        foreach (var oldGid in font.UsedGidToWidth1000.Keys)
        {
            var newGid = oldGidToNewGid[oldGid];
            data[oldGid * 2] = (byte)(newGid >> 8);
            data[oldGid * 2 + 1] = (byte)(newGid & 0xFF);
        }

        return data;
    }

    private static string BuildToUnicodeCmap(LoadedFont font)
    {
        // Entries are sorted by glyph id so output is deterministic. The beginbfchar count must
        // equal the number of lines written.
        var entries = font.UsedGidToText.OrderBy(kv => kv.Key).ToList();
        var builder = new StringBuilder();

        builder.Append("/CIDInit /ProcSet findresource begin\n");
        builder.Append("12 dict begin\n");
        builder.Append("begincmap\n");
        builder.Append("1 begincodespacerange\n");
        // Codes are two bytes, matching Identity-H, so each CID is written as four hex digits.
        builder.Append("<0000> <FFFF>\n");
        builder.Append("endcodespacerange\n");
        builder.Append(entries.Count).Append(" beginbfchar\n");

        foreach (var (gid, text) in entries)
        {
            builder.Append('<').Append(gid.ToString("X4", CultureInfo.InvariantCulture)).Append("> <")
                   .Append(ToUtf16BigEndianHex(text)).Append(">\n");
        }

        builder.Append("endbfchar\n");
        builder.Append("endcmap\n");
        builder.Append("CMapName currentdict /CMap defineresource pop\n");
        builder.Append("end\n");
        builder.Append("end");

        return builder.ToString();
    }

    private static string ToUtf16BigEndianHex(string text)
    {
        var builder = new StringBuilder(text.Length * 4);

        // Writes UTF-16 code units as they are, so a surrogate pair becomes eight hex digits, e.g.
        // U+1F600 gives D83DDE00, as bfchar expects.
        foreach (var ch in text)
        {
            builder.Append(((ushort)ch).ToString("X4", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }
}

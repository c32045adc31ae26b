// Stand-in for the parts of SixLabors.Fonts that the library calls and that no served version has
// (see README.md). Fonts are read by HarfBuzzSharp (glyph lookup, advances, cap height, raw tables)
// and by the real SixLabors.Fonts 1.0.1 (description, names, style, vertical metrics).
extern alias SixLaborsFonts;

using SixLabors.Fonts.Tables.AdvancedTypographic;
using SixLabors.Fonts.Unicode;
using HarfBuzz = HarfBuzzSharp;
using Real = SixLaborsFonts::SixLabors.Fonts;

namespace SixLabors.Fonts;

public enum FontStyle
{
    Regular = 0,
    Bold = 1,
    Italic = 2,
    BoldItalic = 3
}

public enum TextAttributes { None }

public enum TextDecorations { None }

public enum LayoutMode { HorizontalTopBottom }

public enum ColorFontSupport { None }

/// <summary>Loads font files; each one added becomes its own family.</summary>
public sealed class FontCollection
{
    public FontFamily Add(Stream stream, out FontDescription description)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        byte[] bytes = copy.ToArray();
        Real.FontFamily family = new Real.FontCollection().Add(new MemoryStream(bytes), out Real.FontDescription real);
        description = new FontDescription(real);
        return new FontFamily(family, bytes);
    }
}

/// <summary>One loaded font file.</summary>
public sealed class FontFamily
{
    private readonly Real.FontFamily _family;
    private readonly HarfBuzz.Face _face;
    private readonly HarfBuzz.Font _font;

    internal FontFamily(Real.FontFamily family, byte[] bytes)
    {
        _family = family;
        // HarfBuzz copies the bytes (Duplicate), so it never reads a managed array the GC may move.
        unsafe
        {
            fixed (byte* data = bytes)
            {
                using var blob = new HarfBuzz.Blob((IntPtr)data, bytes.Length, HarfBuzz.MemoryMode.Duplicate);
                _face = new HarfBuzz.Face(blob, 0);
            }
        }

        // The default scale is the face's units per em, so advances come out in design units.
        _font = new HarfBuzz.Font(_face);
    }

    public bool TryGetMetrics(FontStyle style, out FontMetrics metrics)
    {
        bool found = _family.TryGetMetrics((Real.FontStyle)style, out Real.FontMetrics real);
        metrics = found ? new FontMetrics(real, _face, _font) : null!;
        return found;
    }

    public Font CreateFont(float size, FontStyle style)
        => TryGetMetrics(style, out FontMetrics metrics)
            ? new Font(metrics, size)
            : throw new InvalidOperationException($"The font has no {style} style.");
}

/// <summary>The description read from a font's 'name' and 'OS/2' tables.</summary>
public sealed class FontDescription
{
    private readonly Real.FontDescription _description;

    internal FontDescription(Real.FontDescription description) => _description = description;

    public FontStyle Style => (FontStyle)_description.Style;

    public string FontNameInvariantCulture => _description.FontNameInvariantCulture;

    public string GetNameById(System.Globalization.CultureInfo culture, WellKnownIds.KnownNameIds nameId)
        => _description.GetNameById(culture, (Real.WellKnownIds.KnownNameIds)(int)nameId);
}

/// <summary>Design-unit metrics of one font face.</summary>
public sealed class FontMetrics
{
    private readonly Real.FontMetrics _metrics;
    private readonly HarfBuzz.Face _face;

    internal FontMetrics(Real.FontMetrics metrics, HarfBuzz.Face face, HarfBuzz.Font font)
    {
        _metrics = metrics;
        _face = face;
        HarfBuzzFont = font;
        HorizontalMetrics = new HorizontalMetrics(metrics.HorizontalMetrics.Ascender, metrics.HorizontalMetrics.Descender);
        CapHeight = (short)(font.OpenTypeMetrics.TryGetPosition(HarfBuzz.OpenTypeMetricsTag.CapHeight, out int capHeight) ? capHeight : 0);
    }

    internal HarfBuzz.Font HarfBuzzFont { get; }

    public ushort UnitsPerEm => _metrics.UnitsPerEm;

    public float ItalicAngle => _metrics.ItalicAngle;

    public HorizontalMetrics HorizontalMetrics { get; }

    /// <summary>The OS/2 cap height; zero when the font states none.</summary>
    public short CapHeight { get; }

    public bool TryGetGlyphMetrics(CodePoint codePoint, TextAttributes attributes, TextDecorations decorations,
        LayoutMode layoutMode, ColorFontSupport colorSupport, object? features, out FontGlyphMetrics? metrics)
    {
        metrics = HarfBuzzFont.TryGetNominalGlyph(codePoint.Value, out uint glyph) ? Measure(glyph) : null;
        return metrics is not null;
    }

    public bool TryGetGlyphMetrics(ushort glyphId, TextAttributes attributes, TextDecorations decorations,
        LayoutMode layoutMode, ColorFontSupport colorSupport, object? features, out FontGlyphMetrics? metrics)
    {
        metrics = glyphId < _face.GlyphCount ? Measure(glyphId) : null;
        return metrics is not null;
    }

    /// <summary>A copy of the raw bytes of the table, false when the font has none.</summary>
    public bool TryGetTableData(Tag tag, out ReadOnlyMemory<byte> data)
    {
        using HarfBuzz.Blob blob = _face.ReferenceTable(tag.Value);
        data = blob.AsSpan().ToArray();
        return data.Length > 0;
    }

    private FontGlyphMetrics Measure(uint glyph) => new((ushort)glyph, (ushort)HarfBuzzFont.GetHorizontalGlyphAdvance(glyph));
}

public sealed record HorizontalMetrics(short Ascender, short Descender);

/// <summary>A glyph's id and its advance in design units.</summary>
public sealed record FontGlyphMetrics(ushort GlyphId, ushort AdvanceWidth);

/// <summary>A face at a size: shaped advances and offsets come out in that size's units.</summary>
public sealed class Font
{
    internal Font(FontMetrics metrics, float size)
    {
        FontMetrics = metrics;
        Size = size;
    }

    public FontMetrics FontMetrics { get; }

    public float Size { get; }
}

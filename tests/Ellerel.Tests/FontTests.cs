/*
 * Tests text measurement, face resolution, missing-glyph fallback, Hebrew shaping and bidi levels
 * on the built-in fonts. The width test checks the measurer against advances read straight from
 * the font file's binary tables.
 */
using System.Buffers.Binary;
using System.Text;
using Ellerel.Core;
using Ellerel.Fonts;
using Ellerel.Layout;
using Ellerel.Renderers.Pdf;

namespace Ellerel.Tests;

public class FontTests
{
    private static readonly TextMeasurer Measurer = new(new Dictionary<string, CustomFontVariants>());

    /// <summary>A glyph's advance read straight from the font file's hhea and hmtx tables.</summary>
    private static int HmtxAdvance(byte[] font, ushort glyph)
    {
        int Table(string tag)
        {
            // Offset 4 holds the table count; table records start at 12, are 16 bytes each, and
            // keep the table's offset 8 bytes in.
            var count = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(4));
            for (var i = 0; i < count; i++)
            {
                var record = 12 + i * 16;
                if (Encoding.ASCII.GetString(font, record, 4) == tag)
                    return (int)BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(record + 8));
            }
            throw new InvalidOperationException(tag);
        }

        // The hhea metric count sits at offset 34; glyphs past the last full hmtx entry reuse its
        // advance, hence Math.Min.
        var metrics = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(Table("hhea") + 34));
        return BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(Table("hmtx") + 4 * Math.Min(glyph, metrics - 1)));
    }

    [Fact]
    public void Measure_IsTheSumOfTheHmtxAdvances()
    {
        var face = FontStore.GetBuiltin("Liberation Sans", bold: false, italic: false);
        var font = EmbeddedResources.ReadByFileName("LiberationSans-Regular.ttf");
        // Advances are rounded from 2048 to 1000 units per em, then scaled to 12 pt: an advance of
        // 1139 gives 556, so 6.672 pt.
        var expected = "Hello".Sum(c => Math.Round(HmtxAdvance(font, face.GetGlyph(new Rune(c))!.Value.gid) * 1000.0 / 2048)) * 12 / 1000;

        var width = Measurer.Measure("Hello", new TextStyle(FontSize: 12));

        Assert.Equal(expected, width, 3);
    }

    [Fact]
    public void Faces_ResolveByWeightAndFamily()
    {
        Assert.True(Measurer.Measure("Hello", new TextStyle(FontWeight: FontWeight.BOLD)) > Measurer.Measure("Hello", new TextStyle()));
        Assert.Equal("LiberationSerif", Measurer.ResolveFace(new TextStyle(FontFamily: "Times New Roman")).PostScriptName);
    }

    [Fact]
    public void MissingCodePoint_FallsBackToQuestionMark()
    {
        var face = FontStore.GetBuiltin(null, bold: false, italic: false);

        // The default face has no glyph for this code point, so lookup falls back to '?'.
        var glyph = face.GetGlyph(new Rune(0x4E2D));

        Assert.Equal('?', glyph?.effectiveCodepoint);
        Assert.Equal(face.GetGlyph(new Rune('?'))?.gid, glyph?.gid);
    }

    [Fact]
    public void HebrewRun_ComesBackInVisualOrderWithItsSourceSpans()
    {
        var face = FontStore.GetBuiltin(null, bold: false, italic: false);

        // Right-to-left shaping returns glyphs in visual order, last character first, each
        // spanning one UTF-16 unit.
        var run = GlyphShaper.Shape(face, "שלום", rightToLeft: true);

        Assert.Equal([(3, 1), (2, 1), (1, 1), (0, 1)], run.Glyphs.Select(g => (g.SourceIndex, g.SourceLength)));
        Assert.All(run.Glyphs, g => Assert.NotEqual(face.GetGlyph(new Rune('?'))!.Value.gid, g.Gid));
    }

    [Fact]
    public void Bidi_GivesHebrewLevelOneAndLatinLevelZero()
    {
        // The first strong character is Latin, so the paragraph level is 0.
        var levels = BidiResolver.ResolveLevels("abc שלום", TextDirection.AUTO, out var paragraphLevel);

        Assert.Equal(0, paragraphLevel);
        // The space between the runs stays at level 0; the four Hebrew letters take level 1.
        Assert.Equal([0, 0, 0, 0, 1, 1, 1, 1], levels);
    }
}

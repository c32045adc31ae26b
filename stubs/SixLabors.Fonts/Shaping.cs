// Stand-in (see README.md): OpenType shaping through HarfBuzz. HarfBuzz does no bidi, so a display
// line is first split into direction runs by the Unicode bidi classes.
using System.Numerics;
using SixLabors.Fonts.Unicode;
using HarfBuzz = HarfBuzzSharp;

namespace SixLabors.Fonts;

public enum TextDirection
{
    Auto,
    LeftToRight,
    RightToLeft
}

/// <summary>
/// One shaped glyph: advance and offset in the font's size units, and the UTF-16 index in the
/// shaped text of the first character of its cluster.
/// </summary>
public readonly record struct ShapedGlyph(ushort GlyphId, float AdvanceWidth, Vector2 Offset, int StringIndex);

/// <summary>The text to shape, its direction, and after shaping the glyphs in visual order.</summary>
public sealed class TextShapingBuffer
{
    private readonly System.Text.StringBuilder _text = new();
    private readonly List<ShapedGlyph> _glyphs = [];

    public TextDirection TextDirection { get; set; }

    public ReadOnlySpan<ShapedGlyph> Glyphs => System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_glyphs);

    internal string Text => _text.ToString();

    internal List<ShapedGlyph> Output => _glyphs;

    public void Add(ReadOnlySpan<char> text) => _text.Append(text);

    public void Clear()
    {
        _text.Clear();
        _glyphs.Clear();
    }
}

public static class TextShaper
{
    /// <summary>Shapes the whole text as one run in the buffer's direction.</summary>
    public static void ShapeRun(Font font, TextShapingBuffer buffer)
    {
        string text = buffer.Text;
        buffer.Output.Clear();
        ShapeInto(font, text, 0, text.Length, buffer.TextDirection == TextDirection.RightToLeft, buffer.Output);
    }

    /// <summary>
    /// Shapes a display line: splits it into direction runs, shapes each in its direction and puts
    /// the glyphs in visual order. Auto takes the direction of the first strong character.
    /// </summary>
    public static void Shape(Font font, TextShapingBuffer buffer)
    {
        string text = buffer.Text;
        buffer.Output.Clear();
        bool?[] rtl = StrongDirections(text);
        bool baseRtl = buffer.TextDirection switch
        {
            TextDirection.RightToLeft => true,
            TextDirection.LeftToRight => false,
            _ => rtl.FirstOrDefault(d => d is not null) ?? false
        };

        // A neutral takes the direction of the strong characters on both sides when they agree,
        // else the line's base direction.
        for (int i = 0; i < text.Length; i++)
        {
            if (rtl[i] is not null) continue;
            int end = i;
            while (end < text.Length && rtl[end] is null) end++;
            bool? before = i > 0 ? rtl[i - 1] : baseRtl;
            bool? after = end < text.Length ? rtl[end] : baseRtl;
            for (int k = i; k < end; k++) rtl[k] = before == after ? before : baseRtl;
            i = end - 1;
        }

        var runs = new List<(int Start, int Length, bool Rtl)>();
        for (int start = 0, i = 1; i <= text.Length; i++)
        {
            if (i < text.Length && rtl[i] == rtl[start]) continue;
            runs.Add((start, i - start, rtl[start] == true));
            start = i;
        }

        // Runs follow one another left to right on a left-to-right line, right to left otherwise.
        if (baseRtl) runs.Reverse();
        foreach ((int start, int length, bool runRtl) in runs)
        {
            ShapeInto(font, text, start, length, runRtl, buffer.Output);
        }
    }

    /// <summary>Per UTF-16 unit: true for a right-to-left letter, false for a left-to-right one or a digit, null for a neutral.</summary>
    private static bool?[] StrongDirections(string text)
    {
        var directions = new bool?[text.Length];
        for (int i = 0; i < text.Length; )
        {
            System.Text.Rune.DecodeFromUtf16(text.AsSpan(i), out System.Text.Rune rune, out int length);
            bool? direction = new BidiClass(new CodePoint(rune.Value)).CharacterType switch
            {
                BidiCharacterType.R or BidiCharacterType.AL => true,
                BidiCharacterType.L or BidiCharacterType.EN or BidiCharacterType.AN => false,
                _ => null
            };
            for (int end = i + length; i < end; i++) directions[i] = direction;
        }

        return directions;
    }

    private static void ShapeInto(Font font, string text, int start, int length, bool rightToLeft, List<ShapedGlyph> output)
    {
        using var buffer = new HarfBuzz.Buffer();
        buffer.AddUtf16(text, start, length);
        buffer.GuessSegmentProperties();
        buffer.Direction = rightToLeft ? HarfBuzz.Direction.RightToLeft : HarfBuzz.Direction.LeftToRight;
        font.FontMetrics.HarfBuzzFont.Shape(buffer);

        // The HarfBuzz font works in design units; the glyphs are given at the font's size.
        float scale = font.Size / font.FontMetrics.UnitsPerEm;
        ReadOnlySpan<HarfBuzz.GlyphInfo> infos = buffer.GetGlyphInfoSpan();
        ReadOnlySpan<HarfBuzz.GlyphPosition> positions = buffer.GetGlyphPositionSpan();
        for (int i = 0; i < infos.Length; i++)
        {
            output.Add(new ShapedGlyph(
                (ushort)infos[i].Codepoint,
                positions[i].XAdvance * scale,
                new Vector2(positions[i].XOffset * scale, positions[i].YOffset * scale),
                (int)infos[i].Cluster));
        }
    }
}

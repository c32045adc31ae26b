using System.Globalization;
using System.Text;
using Ellerel.Core;
using Ellerel.Fonts;
using Ellerel.Layout;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Builds the PDF content stream for one page.
/// </summary>
internal sealed partial class PdfContentStreamBuilder
{
    /// <summary>
    /// Maps an alpha byte to the resource name of its graphics state; alphas without an entry are
    /// drawn opaque.
    /// </summary>
    private IReadOnlyDictionary<byte, string> _extGStateNames;
    private readonly StringBuilder _builder;
    public PdfContentStreamBuilder(IReadOnlyDictionary<byte, string> extGStateNames)
    {
        _extGStateNames = extGStateNames; _builder = new StringBuilder();
    }

    public override string ToString() => _builder.ToString();

    public void FillRectangle(Color color, float x, float y, float width, float height)
    {
        // The opacity state wraps the whole fill, so it is opened before the colour is set and
        // closed after it is reset.
        BeginAlpha(color.Alpha);
        _builder.Append(PdfSyntax.FormatNumber(color.Red / 255f)).Append(' ')
            .Append(PdfSyntax.FormatNumber(color.Green / 255f)).Append(' ')
            .Append(PdfSyntax.FormatNumber(color.Blue / 255f)).AppendLine(" rg");
        _builder.Append(PdfSyntax.FormatNumber(x)).Append(' ').Append(PdfSyntax.FormatNumber(y)).Append(' ')
            .Append(PdfSyntax.FormatNumber(width)).Append(' ').Append(PdfSyntax.FormatNumber(height))
            .AppendLine(" re f");
        // The fill colour is reset to black so later text and fills that set no colour do not
        // inherit this one.
        _builder.AppendLine("0 0 0 rg");
        EndAlpha(color.Alpha);
    }

    /// <summary>
    /// Paints a clipped, possibly partly translucent, shading: it is clipped to the fragment box and
    /// drawn under the caller's opacity state.
    /// </summary>
    public void PaintShading(string shadingName, float x, float y, float width, float height, byte alpha = 255)
    {
        BeginAlpha(alpha);
        _builder.Append("q ");
        AppendRectangle(x, y, width, height);
        // W n makes the rectangle a clip without painting it; q/Q stops the clip leaking into
        // later drawing.
        _builder.Append(" W n ").Append(shadingName).AppendLine(" sh Q");
        EndAlpha(alpha);
    }

    private void AppendRectangle(float x, float y, float width, float height)
    {
        _builder.Append(PdfSyntax.FormatNumber(x)).Append(' ').Append(PdfSyntax.FormatNumber(y)).Append(' ')
            .Append(PdfSyntax.FormatNumber(width)).Append(' ').Append(PdfSyntax.FormatNumber(height)).Append(" re");
    }

    public void StrokeRectangle(Color color, float lineWidth, float x, float y, float width, float height, LineStyle style = LineStyle.SOLID)
    {
        BeginAlpha(color.Alpha);
        _builder.Append(PdfSyntax.FormatNumber(lineWidth)).AppendLine(" w");
        BeginDash(style, lineWidth);
        _builder.Append(PdfSyntax.FormatNumber(color.Red / 255f)).Append(' ')
            .Append(PdfSyntax.FormatNumber(color.Green / 255f)).Append(' ')
            .Append(PdfSyntax.FormatNumber(color.Blue / 255f)).AppendLine(" RG");
        _builder.Append(PdfSyntax.FormatNumber(x)).Append(' ').Append(PdfSyntax.FormatNumber(y)).Append(' ')
            .Append(PdfSyntax.FormatNumber(width)).Append(' ').Append(PdfSyntax.FormatNumber(height))
            .AppendLine(" re S");
        EndDash(style);
        // Stroke colour and width go back to black and 1 so later strokes start from a known
        // state.
        _builder.AppendLine("0 0 0 RG 1 w");
        EndAlpha(color.Alpha);
    }

    public void StrokeLine(Color color, float lineWidth, float x1, float y1, float x2, float y2, LineStyle style = LineStyle.SOLID)
    {
        BeginAlpha(color.Alpha);
        _builder.Append(PdfSyntax.FormatNumber(lineWidth)).AppendLine(" w");
        BeginDash(style, lineWidth);
        _builder.Append(PdfSyntax.FormatNumber(color.Red / 255f)).Append(' ')
            .Append(PdfSyntax.FormatNumber(color.Green / 255f)).Append(' ')
            .Append(PdfSyntax.FormatNumber(color.Blue / 255f)).AppendLine(" RG");
        _builder.Append(PdfSyntax.FormatNumber(x1)).Append(' ').Append(PdfSyntax.FormatNumber(y1)).Append(" m ")
            .Append(PdfSyntax.FormatNumber(x2)).Append(' ').Append(PdfSyntax.FormatNumber(y2)).AppendLine(" l S");
        EndDash(style);
        _builder.AppendLine("0 0 0 RG 1 w");
        EndAlpha(color.Alpha);
    }

    private void BeginDash(LineStyle style, float lineWidth)
    {
        if (style == LineStyle.SOLID)
        {
            return;
        }

        // The dash unit is never below 0.5 so hairlines still show a visible pattern; DASHED at
        // width 1 gives [3 2], dotted gives [1 1].
        var unit = MathF.Max(lineWidth, 0.5f);
        var (on, off) = style == LineStyle.DASHED ? (3f * unit, 2f * unit) : (unit, unit);
        _builder.Append('[').Append(PdfSyntax.FormatNumber(on)).Append(' ').Append(PdfSyntax.FormatNumber(off)).AppendLine("] 0 d");
    }

    private void EndDash(LineStyle style)
    {
        if (style != LineStyle.SOLID)
        {
            // An empty array restores a solid line for the strokes that follow.
            _builder.AppendLine("[] 0 d");
        }
    }

    public void DrawImage(string resourceName, float x, float y, float width, float height)
    {
        // The image is a unit square, so the matrix scales it to width by height and moves it to
        // x, y.
        _builder.Append("q ").Append(PdfSyntax.FormatNumber(width)).Append(" 0 0 ")
            .Append(PdfSyntax.FormatNumber(height)).Append(' ')
            .Append(PdfSyntax.FormatNumber(x)).Append(' ').Append(PdfSyntax.FormatNumber(y))
            .Append(" cm ").Append(resourceName).AppendLine(" Do Q");
    }

    public void DrawImageWithAlpha(string resourceName, float x, float y, float width, float height, byte alpha)
    {
        BeginAlpha(alpha);
        DrawImage(resourceName, x, y, width, height);
        EndAlpha(alpha);
    }

    public void DrawImageClipped(string resourceName, float x, float y, float width, float height,
        float clipX, float clipY, float clipWidth, float clipHeight)
    {
        _builder.Append("q ");
        AppendRectangle(clipX, clipY, clipWidth, clipHeight);
        _builder.AppendLine(" W n");
        DrawImage(resourceName, x, y, width, height);
        _builder.AppendLine("Q");
    }

    /// <summary>
    /// Paints <paramref name="resourceName"/> covering the clip rectangle at the given TILE size: every
    /// whole or partial tile a <c>background-repeat</c> from the box origin produces that lands inside
    /// the clipped region is painted, each under the same clip.
    /// </summary>
    public void DrawImageTiled(string resourceName, float tileWidth, float tileHeight,
        float clipX, float clipY, float clipWidth, float clipHeight)
    {
        _builder.Append("q ");
        AppendRectangle(clipX, clipY, clipWidth, clipHeight);
        _builder.AppendLine(" W n");
        // A zero or negative tile size makes these counts meaningless; callers must pass positive
        // tile sizes. A 100 wide clip with 30 wide tiles needs 4 columns, the last one cut by the
        // clip.
        var columns = (int)MathF.Ceiling(clipWidth / tileWidth);
        var rows = (int)MathF.Ceiling(clipHeight / tileHeight);
        for (var row = 0; row < rows; row++)
        {
            // PDF y grows up: row 0 is the clip's TOP band.
            var tileY = clipY + clipHeight - (row + 1) * tileHeight;
            for (var column = 0; column < columns; column++)
            {
                DrawImage(resourceName, clipX + column * tileWidth, tileY, tileWidth, tileHeight);
            }
        }

        _builder.AppendLine("Q");
    }

    public void DrawForm(string resourceName, float x, float y, float scaleX, float scaleY)
    {
        _builder.Append("q ").Append(PdfSyntax.FormatNumber(scaleX)).Append(" 0 0 ")
            .Append(PdfSyntax.FormatNumber(scaleY)).Append(' ')
            .Append(PdfSyntax.FormatNumber(x)).Append(' ').Append(PdfSyntax.FormatNumber(y))
            .Append(" cm ").Append(resourceName).AppendLine(" Do Q");
    }

    /// <summary>
    /// Paints a Form XObject sized by a scale into its clip rectangle.
    /// </summary>
    public void DrawFormClipped(string resourceName, float x, float y, float scaleX, float scaleY,
        float clipX, float clipY, float clipWidth, float clipHeight)
    {
        _builder.Append("q ");
        AppendRectangle(clipX, clipY, clipWidth, clipHeight);
        _builder.AppendLine(" W n");
        DrawForm(resourceName, x, y, scaleX, scaleY);
        _builder.AppendLine("Q");
    }

    /// <summary>
    /// Paints a background TILE picture as a Form XObject at every tile a <c>background-repeat</c>
    /// from the box origin produces inside the clip rectangle, the Form XObject counterpart of
    /// <see cref="DrawImageTiled"/>.
    /// </summary>
    public void DrawFormTiled(string resourceName, float tileWidth, float tileHeight, float scaleX, float scaleY,
        float clipX, float clipY, float clipWidth, float clipHeight)
    {
        _builder.Append("q ");
        AppendRectangle(clipX, clipY, clipWidth, clipHeight);
        _builder.AppendLine(" W n");
        var columns = (int)MathF.Ceiling(clipWidth / tileWidth);
        var rows = (int)MathF.Ceiling(clipHeight / tileHeight);
        for (var row = 0; row < rows; row++)
        {
            var tileY = clipY + clipHeight - (row + 1) * tileHeight;
            for (var column = 0; column < columns; column++)
            {
                // Tiles are placed by tile size, while the scale sets how large the form is drawn
                // inside each tile.
                DrawForm(resourceName, clipX + column * tileWidth, tileY, scaleX, scaleY);
            }
        }

        _builder.AppendLine("Q");
    }

    /// <summary>
    /// Shows <paramref name="value"/> rotated by <paramref name="rotationDegrees"/> about its drawing
    /// origin: the text matrix carries the rotation AND the position. <paramref name="originX"/>/<paramref name="originY"/>
    /// are the point the run starts from.
    /// </summary>
    public void ShowRotatedText(LoadedFont font, float fontSize, Color color,
        float originX, float originY, float rotationDegrees, string value)
    {
        BeginAlpha(color.Alpha);
        // The matrix rotates counter-clockwise for positive degrees, as PDF y grows up.
        var radians = rotationDegrees * (MathF.PI / 180f);
        var cos = MathF.Cos(radians);
        var sin = MathF.Sin(radians);
        _builder.Append("BT ").Append(PdfSyntax.FormatNumber(color.Red / 255f)).Append(' ')
            .Append(PdfSyntax.FormatNumber(color.Green / 255f)).Append(' ')
            .Append(PdfSyntax.FormatNumber(color.Blue / 255f)).Append(" rg ");
        _builder.Append('/').Append(font.PdfResourceName).Append(' ').Append(PdfSyntax.FormatNumber(fontSize)).Append(" Tf ");
        // The text matrix [cos sin -sin cos x y].
        _builder.Append(PdfSyntax.FormatNumber(cos)).Append(' ').Append(PdfSyntax.FormatNumber(sin)).Append(' ')
            .Append(PdfSyntax.FormatNumber(-sin)).Append(' ').Append(PdfSyntax.FormatNumber(cos)).Append(' ')
            .Append(PdfSyntax.FormatNumber(originX)).Append(' ').Append(PdfSyntax.FormatNumber(originY))
            .Append(" Tm ");
        // Rotated text is never justified and always shaped left to right.
        AppendShapedText(font, value, fontSize, justifyExtraPerSpace: 0f, rightToLeft: false);
        _builder.AppendLine(" 0 0 0 rg ET");
        EndAlpha(color.Alpha);
    }

    /// <summary>
    /// Shows <paramref name="value"/> positioned at <paramref name="textX"/> and baseline <paramref name="textY"/>.
    /// <paramref name="justifyExtraPerSpace"/> widens the stretchable spaces of the run; zero renders it
    /// unchanged. A <paramref name="lineDirection"/> shapes the run as a whole line in that direction.
    /// </summary>
    public void ShowText(LoadedFont font, float fontSize, Color? textColor, float textX, float textY, string value, float justifyExtraPerSpace, float letterSpacing = 0f, bool rightToLeft = false, TextDirection? lineDirection = null)
    {
        // With no colour given, the text uses the current fill colour and opens no opacity state.
        if (textColor is { } color)
        {
            BeginAlpha(color.Alpha);
        }

        _builder.Append("BT ");
        if (textColor is { } colorOp)
        {
            _builder.Append(PdfSyntax.FormatNumber(colorOp.Red / 255f)).Append(' ')
                .Append(PdfSyntax.FormatNumber(colorOp.Green / 255f)).Append(' ')
                .Append(PdfSyntax.FormatNumber(colorOp.Blue / 255f)).Append(" rg ");
        }

        _builder.Append('/').Append(font.PdfResourceName).Append(' ').Append(PdfSyntax.FormatNumber(fontSize)).Append(" Tf ")
            .Append(PdfSyntax.FormatNumber(textX)).Append(' ').Append(PdfSyntax.FormatNumber(textY)).Append(" Td ");
        // Character spacing is only set when non-zero, and reset afterwards so the next text
        // object starts at zero.
        if (letterSpacing != 0f)
        {
            _builder.Append(PdfSyntax.FormatNumber(letterSpacing)).Append(" Tc ");
        }

        AppendShapedText(font, value, fontSize, justifyExtraPerSpace, rightToLeft, lineDirection);
        if (letterSpacing != 0f)
        {
            _builder.Append(" 0 Tc");
        }
        if (textColor is not null)
        {
            _builder.Append(" 0 0 0 rg");
        }

        _builder.AppendLine(" ET");
        if (textColor is { } colorEnd)
        {
            EndAlpha(colorEnd.Alpha);
        }
    }

    private void AppendShapedText(LoadedFont font, string value, float fontSize, float justifyExtraPerSpace, bool rightToLeft, TextDirection? lineDirection = null)
    {
        // A run with a line direction is shaped as a whole line; otherwise it is shaped on its own.
        var shaped = lineDirection is { } direction
            ? GlyphShaper.ShapeLine(font.Face, value.AsSpan(), direction)
            : GlyphShaper.Shape(font.Face, value.AsSpan(), rightToLeft);
        // An empty show operator keeps the BT ... ET block well formed when shaping yields no
        // glyphs.
        if (shaped.Glyphs.Length == 0)
        {
            _builder.Append("<> Tj");
            return;
        }

        // Glyphs sharing one vertical offset are emitted as one block, raised by a text rise.
        var position = 0;
        var first = true;
        while (position < shaped.Glyphs.Length)
        {
            // Offsets are in thousandths of an em; 250 at 12 pt gives a text rise of 3.
            var yOffset = shaped.Glyphs[position].YOffset1000;
            var start = position;
            while (position < shaped.Glyphs.Length && shaped.Glyphs[position].YOffset1000 == yOffset)
            {
                position++;
            }

            if (!first)
            {
                _builder.Append(' ');
            }

            first = false;
            if (yOffset != 0)
            {
                _builder.Append(PdfSyntax.FormatNumber(yOffset * fontSize / 1000f)).Append(" Ts ");
            }

            AppendGlyphArray(font, value, shaped.Glyphs.AsSpan(start, position - start), fontSize, justifyExtraPerSpace);
            if (yOffset != 0)
            {
                // The rise is reset after each raised block so following glyphs sit back on the
                // baseline.
                _builder.Append(" 0 Ts");
            }
        }
    }

    /// <summary>
    /// Shows shaped glyphs as one TJ array of two-byte glyph ids (Identity-H), recording each glyph
    /// on the font. Between glyphs, the numbers (thousandths of an em, moving the pen back when
    /// positive) turn the font's own advance into the shaped one, place GPOS x offsets, and widen
    /// each stretchable space by <paramref name="justifyExtraPerSpace"/> points.
    /// </summary>
    private void AppendGlyphArray(LoadedFont font, string value, ReadOnlySpan<RunGlyph> glyphs, float fontSize,
        float justifyExtraPerSpace)
    {
        var spaceAdjust = fontSize > 0 ? justifyExtraPerSpace * 1000f / fontSize : 0f;
        var pending = 0f;
        _builder.Append('[');
        foreach (var glyph in glyphs)
        {
            var width = RuntimeFontResolver.RecordGlyph(font, glyph, value);
            pending -= glyph.XOffset1000;
            if (pending != 0)
            {
                _builder.Append(PdfSyntax.FormatNumber(pending)).Append(' ');
            }

            _builder.Append('<').Append(glyph.Gid.ToString("X4", CultureInfo.InvariantCulture)).Append('>');
            pending = width - glyph.Advance1000 + glyph.XOffset1000;
            if (IsStretchableSpaceAt(value, glyph))
            {
                pending -= spaceAdjust;
            }
        }

        if (pending != 0)
        {
            _builder.Append(' ').Append(PdfSyntax.FormatNumber(pending));
        }

        _builder.Append("] TJ");
    }

    private static bool IsStretchableSpaceAt(string source, RunGlyph glyph)
    {
        // Only glyphs that map to source text are checked; a glyph with no source span is never
        // treated as stretchable.
        return glyph.SourceLength > 0
            && Rune.TryGetRuneAt(source, glyph.SourceIndex, out var rune)
            && LineBreakClasses.IsStretchableSpace(rune);
    }

    public void Underline(float textX, float textY, float textWidth)
    {
        // The underline is one unit below the baseline, whatever the font size.
        var lineY = textY - 1f;
        StrokeTextLine(textX, lineY, textWidth);
    }

    public void Strikethrough(float textX, float textY, float textWidth, float fontSize)
    {
        // At 10 pt the strike line sits 2.8 units above the baseline.
        var lineY = textY + fontSize * 0.28f;
        StrokeTextLine(textX, lineY, textWidth);
    }

    private void StrokeTextLine(float textX, float lineY, float textWidth)
    {
        // The line uses the current stroke colour and width, since this method sets neither.
        _builder.Append(PdfSyntax.FormatNumber(textX)).Append(' ').Append(PdfSyntax.FormatNumber(lineY)).Append(" m ")
            .Append(PdfSyntax.FormatNumber(textX + textWidth)).Append(' ').Append(PdfSyntax.FormatNumber(lineY)).AppendLine(" l S");
    }

    private void BeginAlpha(byte alpha)
    {
        // The q opened here is closed only by EndAlpha; both check the same condition so the
        // save/restore pairs stay balanced.
        if (alpha < 255 && _extGStateNames.TryGetValue(alpha, out var stateName))
        {
            _builder.Append("q ").Append(stateName).AppendLine(" gs");
        }
    }

    private void EndAlpha(byte alpha)
    {
        if (alpha < 255 && _extGStateNames.ContainsKey(alpha))
        {
            _builder.AppendLine("Q");
        }
    }
}

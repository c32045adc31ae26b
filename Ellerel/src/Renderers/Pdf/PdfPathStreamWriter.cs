/*
 * Collects PDF content-stream operators as text in a single builder, one operator per line, which
 * ToString returns for embedding in a stream. Callers emit in drawing order: Save, then Concat,
 * graphics state, colours and dash, then AppendPath, then FillPath, StrokePath or Clip, and
 * finally Restore.
 */
using System.Collections.Generic;
using System.Text;
using Ellerel.Core;

namespace Ellerel.Renderers.Pdf;

/// <summary>Writes PDF graphics operators for one vector path in page space.</summary>
internal sealed class PdfPathStreamWriter
{
    /// <summary>
    /// Shared by every method; operators append in call order, so call order is output order.
    /// </summary>
    private readonly StringBuilder _builder = new();

    public override string ToString() => _builder.ToString();

    public void Save() => _builder.AppendLine("q");

    public void Restore() => _builder.AppendLine("Q");

    /// <summary>
    /// The six values are a PDF matrix that "cm" multiplies onto the current transform; e and f are
    /// the translation.
    /// </summary>
    public void Concat(float a, float b, float c, float d, float e, float f)
    {
        _builder.Append(PdfSyntax.FormatNumber(a)).Append(' ')
            .Append(PdfSyntax.FormatNumber(b)).Append(' ')
            .Append(PdfSyntax.FormatNumber(c)).Append(' ')
            .Append(PdfSyntax.FormatNumber(d)).Append(' ')
            .Append(PdfSyntax.FormatNumber(e)).Append(' ')
            .Append(PdfSyntax.FormatNumber(f)).AppendLine(" cm");
    }

    public void ApplyExtGState(string resourceName) => _builder.Append(resourceName).AppendLine(" gs");

    public void SetFillColor(Color color) => AppendColor(color, "rg");

    public void SetStrokeColor(Color color) => AppendColor(color, "RG");

    /// <summary>
    /// Channels run 0–255 and PDF wants 0–1, so red 255 and green 128 become 1 and about 0.502;
    /// alpha is not written here.
    /// </summary>
    private void AppendColor(Color color, string op) =>
        _builder.Append(PdfSyntax.FormatNumber(color.Red / 255f)).Append(' ')
            .Append(PdfSyntax.FormatNumber(color.Green / 255f)).Append(' ')
            .Append(PdfSyntax.FormatNumber(color.Blue / 255f)).Append(' ')
            .AppendLine(op);

    public void SetStrokeState(float width, VectorLineCap cap, VectorLineJoin join, float miterLimit)
    {
        _builder.Append(PdfSyntax.FormatNumber(width)).AppendLine(" w");
        // The enums' numeric values are written directly, so they must match PDF's cap and join
        // codes.
        _builder.Append((int)cap).AppendLine(" J");
        _builder.Append((int)join).AppendLine(" j");
        _builder.Append(PdfSyntax.FormatNumber(miterLimit)).AppendLine(" M");
    }

    /// <summary>
    /// For intervals [3, 2] and phase 0 this writes "[3 2] 0 d"; an empty list gives a solid line.
    /// </summary>
    public void SetDash(IReadOnlyList<float> intervals, float phase)
    {
        _builder.Append('[');
        for (var i = 0; i < intervals.Count; i++)
        {
            if (i > 0)
                _builder.Append(' ');
            _builder.Append(PdfSyntax.FormatNumber(intervals[i]));
        }

        _builder.Append("] ").Append(PdfSyntax.FormatNumber(phase)).AppendLine(" d");
    }

    /// <summary>
    /// Coordinates are written unchanged, so they must already be in the space set by earlier
    /// Concat calls; unmatched verb types are skipped.
    /// </summary>
    public void AppendPath(VectorPath path)
    {
        foreach (var verb in path.Verbs)
        {
            switch (verb)
            {
                case VectorMoveTo move:
                    _builder.Append(PdfSyntax.FormatNumber(move.X)).Append(' ')
                        .Append(PdfSyntax.FormatNumber(move.Y)).AppendLine(" m");
                    break;
                case VectorLineTo line:
                    _builder.Append(PdfSyntax.FormatNumber(line.X)).Append(' ')
                        .Append(PdfSyntax.FormatNumber(line.Y)).AppendLine(" l");
                    break;
                case VectorCubicTo cubic:
                    _builder.Append(PdfSyntax.FormatNumber(cubic.X1)).Append(' ')
                        .Append(PdfSyntax.FormatNumber(cubic.Y1)).Append(' ')
                        .Append(PdfSyntax.FormatNumber(cubic.X2)).Append(' ')
                        .Append(PdfSyntax.FormatNumber(cubic.Y2)).Append(' ')
                        .Append(PdfSyntax.FormatNumber(cubic.X3)).Append(' ')
                        .Append(PdfSyntax.FormatNumber(cubic.Y3)).AppendLine(" c");
                    break;
                case VectorClose:
                    _builder.AppendLine("h");
                    break;
            }
        }
    }

    /// <summary>
    /// "f*" uses the even-odd rule and "f" the nonzero rule; either one consumes the current path.
    /// </summary>
    public void FillPath(bool evenOdd) => _builder.AppendLine(evenOdd ? "f*" : "f");

    public void StrokePath() => _builder.AppendLine("S");

    /// <summary>
    /// "n" ends the path without painting it; the clip lasts until the next Restore.
    /// </summary>
    public void Clip(bool evenOdd) => _builder.AppendLine(evenOdd ? "W* n" : "W n");

    /// <summary>
    /// The name must be registered as a shading resource on the page or form.
    /// </summary>
    public void PaintShading(string resourceName) => _builder.Append(resourceName).AppendLine(" sh");
}

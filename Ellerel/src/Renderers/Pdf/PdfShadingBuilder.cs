using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Ellerel.Core;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Builds a PDF axial shading (ShadingType 2) from a <see cref="LinearGradient"/>:
/// an exponential interpolation function between two stops, or a stitching
/// function (Type 3) across three or more, evaluated along a CSS angle.
/// </summary>
internal static partial class PdfShadingBuilder
{
    /// <summary>
    /// Smallest permitted gap between adjacent stitching bounds. PDF forbids equal
    /// or out-of-range/unordered bounds, so this keeps <c>/Bounds</c> strictly
    /// monotonic (and above <c>Domain[0]</c>) even when two stops coincide — a
    /// hard colour edge collapses to one ~0.1 % sliver instead of an invalid
    /// dictionary, and it is invisible.
    /// </summary>
    private const float MIN_BOUND_SEPARATION = 0.001f;

    /// <summary>
    /// The complete PDF shading dictionary, e.g.
    /// <c>&lt;&lt; /ShadingType 2 /ColorSpace /DeviceRGB /Coords [ … ] /Function … /Extend [true true] &gt;&gt;</c>,
    /// with <paramref name="pageWidth"/> × <paramref name="pageHeight"/> the canvas
    /// the gradient spans.
    /// </summary>
    public static string BuildDictionary(LinearGradient gradient, float pageWidth, float pageHeight)
    {
        // Stops are normalised first, so the alpha check and function see the same list.
        var stops = Normalize(gradient.Stops);
        // Throws before any output is built; stops[0] must exist.
        EnsureUniformAlpha(stops);
        // Coordinates span the whole pageWidth × pageHeight canvas rather than one element.
        var (x0, y0, x1, y1) = Coords(gradient.Angle, pageWidth, pageHeight);

        var sb = new StringBuilder("<< /ShadingType 2 /ColorSpace /DeviceRGB /Coords [");
        sb.Append(PdfSyntax.FormatNumber(x0)).Append(' ');
        sb.Append(PdfSyntax.FormatNumber(y0)).Append(' ');
        sb.Append(PdfSyntax.FormatNumber(x1)).Append(' ');
        sb.Append(PdfSyntax.FormatNumber(y1));
        sb.Append("] /Function ").Append(Function(stops));

        // Paint the end colours beyond either end of the axis rather than leaving
        // the area un-shaded, so the gradient covers the whole canvas.
        sb.Append(" /Extend [true true] >>");
        return sb.ToString();
    }

    /// <summary>
    /// The complete PDF shading dictionary for a scalable vector gradient, for
    /// linear and radial gradients alike.
    /// </summary>
    public static string BuildVectorDictionary(VectorGradient gradient)
    {
        var stops = new List<GradientStop>(gradient.Stops.Count);
        foreach (var stop in gradient.Stops)
            stops.Add(new GradientStop(stop.Offset, stop.Color));

        var normalized = Normalize(stops);
        var sb = new StringBuilder("<< /ShadingType ");
        // ShadingType 3 is radial and takes a start and end circle, each as centre plus radius, in
        // /Coords; type 2 takes two points.
        sb.Append(gradient.IsRadial ? '3' : '2');
        sb.Append(" /ColorSpace /DeviceRGB /Coords [");
        sb.Append(PdfSyntax.FormatNumber(gradient.X0)).Append(' ');
        sb.Append(PdfSyntax.FormatNumber(gradient.Y0)).Append(' ');
        // The radius is written only for radial shadings, giving six coordinates instead of four.
        if (gradient.IsRadial)
            sb.Append(PdfSyntax.FormatNumber(gradient.R0)).Append(' ');
        sb.Append(PdfSyntax.FormatNumber(gradient.X1)).Append(' ');
        sb.Append(PdfSyntax.FormatNumber(gradient.Y1));
        if (gradient.IsRadial)
            sb.Append(' ').Append(PdfSyntax.FormatNumber(gradient.R1));

        // Unlike BuildDictionary, stop alphas are not checked here.
        sb.Append("] /Function ").Append(Function(normalized));
        sb.Append(" /Extend [true true] >>");
        return sb.ToString();
    }

    /// <summary>
    /// The gradient segment on a <paramref name="pageWidth"/> × <paramref name="pageHeight"/>
    /// page: the diagonal of extent for <paramref name="angleDegrees"/>, measured from
    /// its centre and projected onto the travel vector, so the gradient runs from
    /// where it begins to where it ends.
    /// </summary>
    internal static (float x0, float y0, float x1, float y1) Coords(float angleDegrees, float pageWidth, float pageHeight)
    {
        // Angle 0 points along +x and positive angles turn towards +y in the coordinate space the
        // result is used in.
        var radians = angleDegrees * (MathF.PI / 180f);
        var dirX = MathF.Cos(radians);
        var dirY = MathF.Sin(radians);

        // Half the gradient line: the page extent projected onto the travel direction.
        var halfLength = (pageWidth * MathF.Abs(dirX) + pageHeight * MathF.Abs(dirY)) / 2f;
        var cx = pageWidth / 2f;
        var cy = pageHeight / 2f;

        return (cx - halfLength * dirX, cy - halfLength * dirY,
            cx + halfLength * dirX, cy + halfLength * dirY);
    }

    /// <summary>
    /// The stops in offset order, clamped to 0-1, and padded so they span the whole axis: the
    /// first colour runs from 0 up to the first stop and the last from the last stop on to 1,
    /// as CSS paints a gradient whose stops leave its ends open.
    /// </summary>
    private static IReadOnlyList<GradientStop> Normalize(IReadOnlyList<GradientStop> stops)
    {
        var ordered = new List<GradientStop>();
        foreach (var stop in stops.OrderBy(s => s.Offset))
            ordered.Add(stop with { Offset = Math.Clamp(stop.Offset, 0f, 1f) });
        if (ordered[0].Offset > 0f)
            ordered.Insert(0, ordered[0] with { Offset = 0f });
        if (ordered[^1].Offset < 1f)
            ordered.Add(ordered[^1] with { Offset = 1f });
        return ordered;
    }

    /// <summary>
    /// A PDF shading has no alpha channel, so alpha cannot be graded along the
    /// sweep: refuse stops of differing opacity rather than render them wrongly.
    /// </summary>
    private static void EnsureUniformAlpha(IReadOnlyList<GradientStop> stops)
    {
        // Compares every stop against the first; the first is compared with itself harmlessly.
        var first = stops[0].Color.Alpha;
        foreach (var stop in stops)
            if (stop.Color.Alpha != first)
                throw new NotSupportedException(
                    "A PDF page-background gradient cannot vary opacity between stops - a " +
                    "shading has no alpha channel. Use one opacity for every stop.");
    }

    /// <summary>
    /// The function producing the interpolated colour at each point along the axis:
    /// a single Type 2 (exponential) segment for two stops, or a Type 3 (stitching)
    /// function of Type 2 segments — one per consecutive pair — joined at the
    /// interior stops, for three or more.
    /// </summary>
    private static string Function(IReadOnlyList<GradientStop> stops)
    {
        // Two stops need no stitching: one exponential segment covers the whole domain.
        if (stops.Count == 2)
            return Segment(stops[0].Color, stops[1].Color);

        var segments = new StringBuilder("<< /FunctionType 3 /Domain [0 1] /Functions [");
        for (var i = 0; i < stops.Count - 1; i++)
        {
            if (i > 0) segments.Append(' ');
            segments.Append(Segment(stops[i].Color, stops[i + 1].Color));
        }

        // Each segment's own subdomain runs 0 → 1; /Encode takes it across the
        // segment's stop pair. /Bounds holds the interior stop positions.
        segments.Append("] /Bounds [");
        // Starts at Domain[0], so the first bound is at least 0.001.
        var previousBound = 0f;
        for (var i = 1; i < stops.Count - 1; i++)
        {
            // Two stops can share an offset (a hard colour edge) or be out of order,
            // and PDF rejects an equal or unordered /Bounds — refusing the whole
            // page. A strictly monotonic sequence above Domain[0] keeps it valid;
            // the resulting sliver of gradient is imperceptible.
            var bound = MathF.Max(stops[i].Offset, previousBound + MIN_BOUND_SEPARATION);
            if (i > 1) segments.Append(' ');
            // Three decimals are enough to keep the 0.001 separation visible after rounding.
            segments.Append(bound.ToString("0.###", CultureInfo.InvariantCulture));
            previousBound = bound;
        }

        segments.Append("] /Encode [");
        // One "0 1" pair per segment, so each Type 2 segment runs from its own C0 to C1 across its
        // stop interval.
        for (var i = 0; i < stops.Count - 1; i++)
        {
            if (i > 0) segments.Append(' ');
            segments.Append("0 1");
        }

        return segments.Append("] >>").ToString();
    }

    /// <summary>An exponential (Type 2) segment between two colours.</summary>
    private static string Segment(Color from, Color to) =>
        $"<< /FunctionType 2 /Domain [0 1] /C0 [{Components(from)}] /C1 [{Components(to)}] /N 1 >>";

    private static string Components(Color color) =>
        $"{PdfSyntax.FormatNumber(color.Red / 255f)} " +
        $"{PdfSyntax.FormatNumber(color.Green / 255f)} " +
        $"{PdfSyntax.FormatNumber(color.Blue / 255f)}";
}

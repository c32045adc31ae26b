using Ellerel.Core;
using Ellerel.Fonts;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Describes one watermark resource and its resolved coordinates.
/// Exactly one of <see cref="ImageResourceName"/>, <see cref="FormResourceName"/>,
/// or the image-free text path is active for a given watermark.
/// </summary>
/// <param name="Watermark">The normalized watermark.</param>
/// <param name="PageWidth">Document page width in points.</param>
/// <param name="PageHeight">Document page height in points.</param>
/// <param name="ImageResourceName">XObject resource for raster watermarks.</param>
/// <param name="ImageX">Image placement X in PDF points.</param>
/// <param name="ImageY">Image placement Y in PDF points.</param>
/// <param name="ImageWidth">Image placement width in PDF points.</param>
/// <param name="ImageHeight">Image placement height in PDF points.</param>
/// <param name="FormResourceName">Form XObject resource for vector watermarks.</param>
internal sealed record PdfWatermarkContext(
    Watermark Watermark,
    float PageWidth,
    float PageHeight,
    string? ImageResourceName = null,
    float ImageX = 0,
    float ImageY = 0,
    float ImageWidth = 0,
    float ImageHeight = 0,
    string? FormResourceName = null)
{
    /// <summary>
    /// Fraction of the page diagonal a diagonal text watermark occupies
    /// when no explicit font size is given.
    /// </summary>
    public const float DIAGONAL_FRACTION = 0.6f;

    /// <summary>
    /// Maximum fraction of the page, per axis, that a contain-fitted
    /// vector or raster watermark occupies.
    /// </summary>
    public const float IMAGE_FRACTION = 0.7f;

    /// <summary>Gets the PDF fill alpha byte.</summary>
    public byte AlphaByte => ToAlphaByte(Watermark.Opacity);

    /// <summary>
    /// Converts a normalized opacity to a PDF fill alpha byte.
    /// </summary>
    /// <param name="opacity">Normalized opacity.</param>
    /// <returns>The rounded alpha value.</returns>
    public static byte ToAlphaByte(float opacity) =>
        (byte)MathF.Round(opacity * byte.MaxValue);

    /// <summary>
    /// Contain-fits intrinsic dimensions into the page, preserving their
    /// proportions. Shared by the raster and vector watermark paths.
    /// </summary>
    /// <param name="intrinsicWidth">Intrinsic width, in positive units.</param>
    /// <param name="intrinsicHeight">Intrinsic height, in positive units.</param>
    /// <param name="pageWidth">The page width.</param>
    /// <param name="pageHeight">The page height.</param>
    /// <returns>The centered placement and the resolved fitted size.</returns>
    public static (float X, float Y, float Width, float Height) FitImage(
        float intrinsicWidth,
        float intrinsicHeight,
        float pageWidth,
        float pageHeight)
    {
        // The smaller axis scale wins so both sides fit: a 100x50 image on a 600x800 page gives
        // min(4.2, 11.2) = 4.2, so 420x210 at (90, 295).
        var scale = Math.Min(
            pageWidth * IMAGE_FRACTION / intrinsicWidth,
            pageHeight * IMAGE_FRACTION / intrinsicHeight);
        var width = intrinsicWidth * scale;
        var height = intrinsicHeight * scale;
        // Halving the leftover space centres the fitted box on the page.
        return ((pageWidth - width) / 2f, (pageHeight - height) / 2f, width, height);
    }
}

internal static class PdfWatermarkRenderer
{
    public static void Render(
        PdfContentStreamBuilder content,
        PdfWatermarkContext context,
        RuntimeFontResolver fontResolver)
    {
        var watermark = context.Watermark;
        switch (watermark.Text)
        {
            // Text takes priority: a watermark with text is drawn as text even when vector or
            // image resources are also set.
            case { } text:
            {
                var font = fontResolver.ResolveFont(
                    watermark.FontFamily,
                    Core.FontWeight.NORMAL,
                    false);
                var diagonal = MathF.Sqrt(
                    context.PageWidth * context.PageWidth + context.PageHeight * context.PageHeight);
                // Measuring at size 1 gives width per point of font size, so dividing the diagonal
                // share by it gives the size that spans 60% of the diagonal.
                var textWidth = font.Face.MeasureWidth(text.AsSpan(), 1f, false);
                var fontSize = watermark.FontSize
                    ?? PdfWatermarkContext.DIAGONAL_FRACTION * diagonal / textWidth;
                // Rotation is in degrees; trig needs radians, while ShowRotatedText below still
                // receives the degree value.
                var angle = watermark.Rotation * (MathF.PI / 180f);
                var cos = MathF.Cos(angle);
                var sin = MathF.Sin(angle);
                var halfWidth = font.Face.MeasureWidth(text.AsSpan(), fontSize, false) / 2f;
                // 0.35 of the font size approximates half the cap height so the text's visual
                // middle, not its baseline, lands on the page centre.
                var halfCapHeight = 0.35f * fontSize;
                // Subtracts the rotated vector from the baseline origin to the text centre,
                // (halfWidth, halfCapHeight) turned by the angle, so the rotated text is centred.
                var originX = context.PageWidth / 2f - (halfWidth * cos - halfCapHeight * sin);
                var originY = context.PageHeight / 2f - (halfWidth * sin + halfCapHeight * cos);
                var color = watermark.Color.WithAlpha(context.AlphaByte);
                content.ShowRotatedText(
                    font,
                    fontSize,
                    color,
                    originX,
                    originY,
                    watermark.Rotation,
                    text);
                break;
            }
            // Scale factors map the form's intrinsic units onto the fitted size; the form is
            // chosen before a raster image when both are set.
            case var _ when context.FormResourceName is { } formResource
                    && watermark.Vector is { } vector:
                content.DrawForm(
                    formResource,
                    context.ImageX,
                    context.ImageY,
                    context.ImageWidth / vector.IntrinsicWidth,
                    context.ImageHeight / vector.IntrinsicHeight);
                break;
            // No case matches when neither text nor a resource is set, and nothing is drawn.
            case var _ when context.ImageResourceName is { } resource:
                content.DrawImageWithAlpha(
                    resource,
                    context.ImageX,
                    context.ImageY,
                    context.ImageWidth,
                    context.ImageHeight,
                    context.AlphaByte);
                break;
        }
    }
}

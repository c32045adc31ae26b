/*
 * Writes a watermark as a div hidden from assistive technology, holding at most one of: raster
 * image data as a base64 data URI, a vector graphic as an SVG data URI, or the text in a span.
 * Image data wins over a vector, and a vector over text. Each variant's declarations are interned
 * as a watermark class in the shared registry.
 */
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Html;

/// <summary>
/// Emits one watermark layer.
/// </summary>
/// <remarks>
/// Text watermarks derive their font size from the page diagonal on a
/// half-em-per-character heuristic. When neither text nor a graphic is present
/// the layer is emitted empty.
/// </remarks>
internal static class HtmlWatermarkBuilder
{
    /// <summary>
    /// Share of the page diagonal the text may span, share of the layer width a graphic takes, and
    /// assumed advance per character in ems.
    /// </summary>
    private const float DIAGONAL_FRACTION = 0.6f;
    private const float IMAGE_FRACTION = 0.7f;
    private const float AVERAGE_ADVANCE = 0.5f;

    public static void Write(HtmlWriter w, HtmlStyleRegistry styles, Watermark watermark, PageInfo? pages)
    {
        w.Open("div",
            ("class", "pp-watermark"),
            ("aria-hidden", "true"));

        byte[]? imageData = watermark.ImageData;
        if (imageData is not null)
        {
            var format = ImageParser.GetFormat(imageData);
            // Any format other than PNG is labelled image/jpeg.
            var mime = format == EmbeddedImageFormat.PNG ? "image/png" : "image/jpeg";
            var source = "data:" + mime + ";base64," + Convert.ToBase64String(imageData);

            var declarations = new System.Text.StringBuilder();
            declarations.Append("width:").Append(HtmlConversions.Number(IMAGE_FRACTION * 100)).Append('%');
            declarations.Append(";height:auto");
            declarations.Append(";opacity:").Append(HtmlConversions.Number(watermark.Opacity));

            w.Void("img",
                ("class", styles.GetWatermarkClass(declarations.ToString())),
                ("src", source),
                ("alt", ""));
        }
        else if (watermark.Vector is { } vector)
        {
            // Same declarations as the raster branch, so both kinds of graphic share one interned
            // class for a given opacity.
            var declarations = new System.Text.StringBuilder();
            declarations.Append("width:").Append(HtmlConversions.Number(IMAGE_FRACTION * 100)).Append('%');
            declarations.Append(";height:auto");
            declarations.Append(";opacity:").Append(HtmlConversions.Number(watermark.Opacity));

            w.Void("img",
                ("class", styles.GetWatermarkClass(declarations.ToString())),
                ("src", HtmlImageBuilder.BuildSvgDataUri(vector.Data)),
                ("alt", ""));
        }
        else if (watermark.Text is { Length: > 0 } text)
        {
            var declarations = BuildTextDeclarations(watermark, text, pages);
            w.Open("span", ("class", styles.GetWatermarkClass(declarations)));
            w.Text(text);
            w.Close("span");
        }

        w.Close("div");
    }

    private static string BuildTextDeclarations(Watermark watermark, string text, PageInfo? pages)
    {
        var declarations = new System.Text.StringBuilder();
        // Rotation is negated, so a positive rotation turns the text counter-clockwise under CSS's
        // clockwise rotate.
        declarations.Append("transform:rotate(").Append(HtmlConversions.Number(-watermark.Rotation)).Append("deg)");
        declarations.Append(";opacity:").Append(HtmlConversions.Number(watermark.Opacity));
        declarations.Append(";color:").Append(HtmlConversions.CssOpaque(watermark.Color));
        declarations.Append(";font-family:").Append(HtmlConversions.FontFamily(watermark.FontFamily));
        declarations.Append(";font-size:").Append(HtmlConversions.Length(ResolveFontSize(watermark, text, pages)));
        declarations.Append(";white-space:nowrap;line-height:1");
        return declarations.ToString();
    }

    private static float ResolveFontSize(Watermark watermark, string text, PageInfo? pages)
    {
        if (watermark.FontSize is { } fontSize)
            return fontSize;

        // Without page info the default document width and a fixed height are used.
        float width = pages?.PageWidth ?? DocumentLayoutEngine.DEFAULT_DOCUMENT_WIDTH;
        float height = pages?.PageHeight ?? 1131.2001f;
        float diagonal = MathF.Sqrt(width * width + height * height);

        // e.g. a 600 by 800 page has a 1000 diagonal and "DRAFT" at 0.5 em per character is 2.5
        // ems wide, so 0.6 × 1000 / 2.5 = 240; the floor of 1 keeps a single character at 600
        // instead of 1200.
        return DIAGONAL_FRACTION * diagonal / MathF.Max(1f, AVERAGE_ADVANCE * text.Length);
    }
}

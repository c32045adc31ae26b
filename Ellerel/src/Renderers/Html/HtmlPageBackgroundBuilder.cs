/*
 * Turns a page background into a CSS background shorthand plus print colour settings. Declarations
 * takes the first source that is set, in a fixed order (colour, gradient, raster data, vector),
 * and a helper builds the paint part for it. Image and Vector embed the bytes as a data URI and
 * either tile them at their own size or centre one copy with the fit from Last.
 */
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Html;

/// <summary>
/// The document background as CSS declarations: a colour, a gradient, a
/// raster image or a vector graphic.
/// </summary>
internal static class HtmlPageBackgroundBuilder
{
    /// <summary>The background declarations, or <c>null</c> for none.</summary>
    public static string? Declarations(PageBackground? background)
    {
        if (background is null) return null;

        // The order sets precedence: when both a colour and a gradient are set, the colour wins
        // and the rest is ignored.
        string? paint = background.Color is { } colour ? HtmlConversions.Css(colour)
                      : background.Gradient is { } gradient ? Gradient(gradient)
                      : background.ImageData is { } data ? Image(data, background.ImageFit)
                      : background.Vector is { } vector ? Vector(vector, background.ImageFit)
                      : null;
        // A background object with no source set gives null, the same result as no background at
        // all.
        if (paint is null) return null;

        // print-color-adjust keeps the fill when the reader prints to paper.
        return $"background:{paint};print-color-adjust:exact;-webkit-print-color-adjust:exact";
    }

    private static string Gradient(LinearGradient gradient)
    {
        var parts = new System.Text.StringBuilder("linear-gradient(");
        // The angle passes through GradientAngle before printing, and each stop follows as a
        // colour and a percentage, comma-separated.
        parts.Append(HtmlConversions.Number(HtmlConversions.GradientAngle(gradient.Angle)));
        parts.Append("deg");
        foreach (var stop in gradient.Stops)
        {
            parts.Append(',');
            parts.Append(HtmlConversions.Css(stop.Color));
            parts.Append(' ');
            // Stop offsets are fractions, so 0.25 prints as 25 followed by "%".
            parts.Append(HtmlConversions.Number(stop.Offset * 100));
            parts.Append('%');
        }
        return parts.Append(')').ToString();
    }

    private static string Image(byte[] data, PageBackgroundFit fit)
    {
        // Any data that is not recognised as PNG is labelled as JPEG.
        var mime = ImageParser.GetFormat(data) == EmbeddedImageFormat.PNG ? "image/png" : "image/jpeg";
        var url = $"url(\"data:{mime};base64,{Convert.ToBase64String(data)}\")";

        // Tiling sizes each tile from the dimensions parsed out of the image data, anchors it
        // top-left and repeats it. Every other fit centres a single copy.
        if (fit == PageBackgroundFit.TILE)
        {
            var (width, height) = ImageParser.GetDimensions(data);
            return $"{url} top left/{HtmlConversions.Length(width)} {HtmlConversions.Length(height)} repeat";
        }
        return $"{url} center/{Last(fit)}";
    }

    private static string Vector(VectorGraphic vector, PageBackgroundFit fit)
    {
        var url = $"url(\"{HtmlImageBuilder.BuildSvgDataUri(vector.Data)}\")";

        // Vector tiles use the graphic's intrinsic width and height as the tile size.
        if (fit == PageBackgroundFit.TILE)
            return $"{url} top left/{HtmlConversions.Length(vector.IntrinsicWidth)} {HtmlConversions.Length(vector.IntrinsicHeight)} repeat";
        return $"{url} center/{Last(fit)}";
    }

    /// <summary>
    /// Only CONTAIN and STRETCH are mapped explicitly. Any other value gives cover, and TILE never
    /// gets here because both callers return before reaching it.
    /// </summary>
    private static string Last(PageBackgroundFit fit) => fit switch
    {
        PageBackgroundFit.CONTAIN => "contain no-repeat",
        PageBackgroundFit.STRETCH => "100% 100% no-repeat",
        _ => "cover no-repeat",
    };
}

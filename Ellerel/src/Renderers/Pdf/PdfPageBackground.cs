using Ellerel.Core;

namespace Ellerel.Renderers.Pdf;

// A page's background, over its full MediaBox — unlike a header/footer band, which is confined to a content box.

/// <summary>
/// Describes one page's background to paint, over the full MediaBox: a flat <see cref="PageBackground.Color"/>,
/// a shading (non-null <see cref="ShadingResourceName"/>), a vector graphic, or an image
/// (non-null <see cref="ImageResourceName"/>).
/// </summary>
internal sealed record PdfPageBackgroundContext(
    PageBackground Background,
    float PageWidth,
    float PageHeight,
    string? ShadingResourceName = null,
    string? ImageResourceName = null,
    string? FormResourceName = null)
{
    /// <summary>
    /// The constant alpha to paint the background through — from a translucent <see cref="Ellerel.Core.Color"/>
    /// background, or a gradient whose first stop carries alpha. Null means fully opaque (byte 255) or no
    /// color/gradient background at all.
    /// </summary>
    public byte? Alpha
    {
        get
        {
            // A colour takes precedence over a gradient, matching the order Render checks them in.
            if (Background.Color is { } color && color.Alpha < 255)
            {
                return color.Alpha;
            }

            // Only the first stop's alpha is used, so a gradient whose later stops alone are
            // translucent is treated as opaque. Stops[0] assumes at least one stop.
            if (Background.Gradient is { } gradient && gradient.Stops[0].Color.Alpha < 255)
            {
                return gradient.Stops[0].Color.Alpha;
            }

            return null;
        }
    }

    // Fits intrinsic content dimensions into the page, in absolute page coordinates (the MediaBox origin).
    public static (float DestX, float DestY, float DestWidth, float DestHeight) FitImage(
        PageBackgroundFit fit, float intrinsicWidth, float intrinsicHeight, float pageWidth, float pageHeight)
    {
        if (fit == PageBackgroundFit.STRETCH)
        {
            // Every axis may scale independently — intentionally NOT aspect-preserving.
            return (0, 0, pageWidth, pageHeight);
        }

        if (fit == PageBackgroundFit.TILE)
        {
            // The native size and origin the tile grid is aligned to.
            return (0, 0, intrinsicWidth, intrinsicHeight);
        }

        // CONTAIN and any other fit not handled above share this path. A zero intrinsic size gives
        // an infinite or NaN scale.
        var scaleX = pageWidth / intrinsicWidth;
        var scaleY = pageHeight / intrinsicHeight;
        // COVER takes the larger scale so the page is filled and the overflow spills past its
        // edges; CONTAIN takes the smaller so all content shows. For a 200x100 image on a 600x800
        // page, COVER uses 8 (1600x800 at x -500), while CONTAIN uses 3 (600x300 at y 250).
        var scale = fit == PageBackgroundFit.COVER ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);
        var width = intrinsicWidth * scale;
        var height = intrinsicHeight * scale;
        // Centring can give negative offsets under COVER, which is why that fit is drawn clipped
        // to the page.
        return ((pageWidth - width) / 2, (pageHeight - height) / 2, width, height);
    }
}

/// <summary>
/// Renders a prepared <see cref="PdfPageBackgroundContext"/>'s background onto a page's still-open
/// <see cref="PdfContentStreamBuilder"/>. It never decides WHETHER a page gets a background; the caller already
/// holds one.
/// </summary>
internal static class PdfPageBackgroundRenderer
{
    public static void Render(PdfContentStreamBuilder content, PdfPageBackgroundContext context)
    {
        var background = context.Background;
        // The checks run in priority order and each returns, so only one kind of background is
        // ever painted.
        if (background.Color is { } color)
        {
            content.FillRectangle(color, 0, 0, context.PageWidth, context.PageHeight);
            return;
        }

        // A gradient, painted through its shading resource with the gradient's own alpha.
        if (context.ShadingResourceName is { } gradientResourceName)
        {
            // The shading carries no alpha of its own; the constant alpha applies the first stop's
            // translucency, and 255 means opaque.
            content.PaintShading(gradientResourceName, 0, 0, context.PageWidth, context.PageHeight, context.Alpha ?? 255);
            return;
        }

        if (background.Vector is { } vector)
        {
            RenderVector(content, context, vector);
            return;
        }

        // The page's own raster bitmap — drawn once, tiled for TILE, or clipped for COVER.
        if (context.ImageResourceName is { } imageResourceName
            && background.ImageData is { } imageData)
        {
            var (imageWidth, imageHeight) = ImageParser.GetDimensions(imageData);
            var (destX, destY, destWidth, destHeight) =
                PdfPageBackgroundContext.FitImage(background.ImageFit, imageWidth, imageHeight, context.PageWidth, context.PageHeight);
            if (background.ImageFit == PageBackgroundFit.TILE)
            {
                // Tiles use the image's native size, repeated from the page origin across the
                // whole page.
                content.DrawImageTiled(imageResourceName, destWidth, destHeight, 0, 0, context.PageWidth, context.PageHeight);
            }
            else if (background.ImageFit == PageBackgroundFit.COVER)
            {
                content.DrawImageClipped(imageResourceName, destX, destY, destWidth, destHeight, 0, 0, context.PageWidth, context.PageHeight);
            }
            else
            {
                // STRETCH and CONTAIN are drawn unclipped.
                content.DrawImage(imageResourceName, destX, destY, destWidth, destHeight);
            }
        }
    }

    // Renders a vector background either as a /Subtype /Form grouping or, failing that, as its rasterized image,
    // fitted by the vector's intrinsic size.
    private static void RenderVector(PdfContentStreamBuilder content, PdfPageBackgroundContext context, VectorGraphic vector)
    {
        var fit = context.Background.ImageFit;

        var (destX, destY, destWidth, destHeight) = PdfPageBackgroundContext.FitImage(
            fit, vector.IntrinsicWidth, vector.IntrinsicHeight, context.PageWidth, context.PageHeight);

        if (context.FormResourceName is { } formResourceName)
        {
            // Under TILE these scales are 1, since the destination is the intrinsic size; under
            // STRETCH they differ per axis.
            var scaleX = destWidth / vector.IntrinsicWidth;
            var scaleY = destHeight / vector.IntrinsicHeight;
            if (fit == PageBackgroundFit.TILE)
            {
                content.DrawFormTiled(formResourceName, destWidth, destHeight, scaleX, scaleY, 0, 0, context.PageWidth, context.PageHeight);
            }
            else if (fit == PageBackgroundFit.COVER)
            {
                content.DrawFormClipped(formResourceName, destX, destY, scaleX, scaleY, 0, 0, context.PageWidth, context.PageHeight);
            }
            else
            {
                // STRETCH's scaleX/scaleY are independent (non-uniform), CONTAIN's are equal by construction.
                content.DrawForm(formResourceName, destX, destY, scaleX, scaleY);
            }

            return;
        }

        // When there is no form resource, the rasterized image is drawn with the same fit
        // rectangle computed from the vector's intrinsic size, not the bitmap's own pixel
        // dimensions.
        if (context.ImageResourceName is { } passthroughResourceName)
        {
            if (fit == PageBackgroundFit.TILE)
            {
                content.DrawImageTiled(passthroughResourceName, destWidth, destHeight, 0, 0, context.PageWidth, context.PageHeight);
            }
            else if (fit == PageBackgroundFit.COVER)
            {
                content.DrawImageClipped(passthroughResourceName, destX, destY, destWidth, destHeight, 0, 0, context.PageWidth, context.PageHeight);
            }
            else
            {
                content.DrawImage(passthroughResourceName, destX, destY, destWidth, destHeight);
            }
        }
    }
}

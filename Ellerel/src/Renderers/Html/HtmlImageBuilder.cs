using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Html;

/// <summary>
/// Block and inline images and standalone vector graphics.
///
/// Every image becomes an <c>&lt;img src="data:…"&gt;</c> element whose source
/// is the bytes already embedded in the document, so nothing here touches a
/// codec.
/// </summary>
internal static class HtmlImageBuilder
{
    /// <summary>Block image, at the size the layout reserved for it.</summary>
    public static void WriteImage(HtmlWriter w, HtmlStyleRegistry styles, Image image, LayoutBox box)
    {
        // The empty alt marks the image as decorative for screen readers.
        w.Void("img",
               ("class", styles.GetImageClass(box.Width, box.Height, image.Alignment)),
               ("src", BuildDataUri(image)),
               ("alt", ""));
    }

    /// <summary>
    /// Image inside a paragraph run, written only when the layout reserved a
    /// box for it.
    /// </summary>
    public static void WriteInlineImage(HtmlWriter w, HtmlStyleRegistry styles, Image image, HtmlRenderContext ctx)
    {
        // Images with no layout box are skipped silently, so only images the layout placed are
        // written.
        if (!ctx.ImageBoxes.TryGetValue(image, out var box))
            return;
        WriteImage(w, styles, image, box);
    }

    public static void WriteVectorGraphic(HtmlWriter w, HtmlStyleRegistry styles,
                                          VectorGraphic graphic, LayoutBox box)
    {
        w.Void("img",
               ("class", styles.GetImageClass(box.Width, box.Height, graphic.Alignment)),
               ("src", BuildSvgDataUri(graphic.Data)),
               ("alt", ""));
    }

    public static void WriteInlineVectorGraphic(HtmlWriter w, HtmlStyleRegistry styles,
                                                VectorGraphic graphic, HtmlRenderContext ctx)
    {
        // Same rule as WriteInlineImage: with no reserved box, nothing is written.
        if (!ctx.ImageBoxes.TryGetValue(graphic, out var box))
            return;
        WriteVectorGraphic(w, styles, graphic, box);
    }

    /// <summary>
    /// Inlines the SVG bytes as a base64 data URI.
    /// </summary>
    internal static string BuildSvgDataUri(byte[] data) =>
        "data:image/svg+xml;base64," + Convert.ToBase64String(data);

    // Embedded images are either PNG or JPEG; anything that is not PNG is
    // treated as JPEG.
    private static string BuildDataUri(Image image)
    {
        // The mime type only labels the bytes; the bytes are embedded unchanged.
        var mime = ImageParser.GetFormat(image.Data) == EmbeddedImageFormat.PNG ? "image/png" : "image/jpeg";
        return $"data:{mime};base64," + Convert.ToBase64String(image.Data);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Ellerel.Core;
using Ellerel.Layout;
using Ellerel.Renderers.Shared;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Scans laid-out boxes for the resources a PDF page must declare: transparency states, images and
/// link annotations.
/// </summary>
internal static class PdfResourceCollector
{
    private static readonly IReadOnlyDictionary<byte, string> EmptyExtGStateNames = new Dictionary<byte, string>();

    /// <summary>Recursively yield all cells whose box is the value bearer.</summary>
    public static IEnumerable<LayoutBox> CollectCells(LayoutBox box)
    {
        // A box is yielded before its children, so the order matches a depth-first pre-order walk
        // of the layout tree.
        if (box.Value is not null
            || box.SourceElement is Image or VectorGraphic or HorizontalLine
            || IsParagraphBackground(box))
            yield return box;

        foreach (var child in box.Children)
        foreach (var cell in CollectCells(child))
            yield return cell;
    }

    /// <summary>
    /// Gather distinct non-255 alpha values seen in cells or border lines and allocate
    /// one `ExtGState` resource name per value (`/GS0`, `/GS1`, …). The map is
    /// deterministic (sorted by byte) so the output remains byte-stable.
    /// </summary>
    public static IReadOnlyDictionary<byte, string> CollectExtGStateNames(
        IReadOnlyList<LayoutBox> cells,
        IReadOnlyList<LayoutBox>? headerCells,
        IReadOnlyList<LayoutBox>? footerCells,
        byte? watermarkAlpha = null,
        IReadOnlyCollection<byte>? backgroundAlphas = null,
        IReadOnlyCollection<byte>? svgAlphas = null)
    {
        // Alpha 255 is fully opaque and needs no ExtGState, so only values below it are collected.
        var alphas = new HashSet<byte>();
        if (watermarkAlpha is { } wm && wm < 255) alphas.Add(wm);
        if (backgroundAlphas is not null)
            foreach (var a in backgroundAlphas)
                if (a < 255) alphas.Add(a);

        if (svgAlphas is not null)
            foreach (var a in svgAlphas)
                if (a < 255) alphas.Add(a);

        void AddFrom(IEnumerable<LayoutBox> boxes)
        {
            foreach (var box in boxes)
            {
                // Horizontal rules carry their own colour.
                if (box.SourceElement is HorizontalLine hLine)
                {
                    // A rule without its own colour is drawn black, which is opaque and adds
                    // nothing.
                    var c = hLine.Color ?? Colors.Black;
                    if (c.Alpha < 255) alphas.Add(c.Alpha);
                    continue;
                }

                // Background and border alphas are read only when the source element is a table
                // cell; other boxes skip both.
                var style = (box.SourceElement as TableCell)?.Style;
                if (style?.BackgroundColor is { } bg && bg.Alpha < 255) alphas.Add(bg.Alpha);
                if (style?.Border is { } border &&
                    (border.Color ?? Colors.Black).Alpha is { } ba && ba < 255) alphas.Add(ba);

                // The run's glyph colour.
                if (TextStyleSource.Of(box.SourceElement)?.Color is { Alpha: var glyphAlpha } &&
                    glyphAlpha < 255)
                    alphas.Add(glyphAlpha);

                if (IsParagraphBackground(box) &&
                    ((Paragraph)box.SourceElement!).Style.BackgroundColor is { Alpha: var paraAlpha } &&
                    paraAlpha < 255)
                    alphas.Add(paraAlpha);
            }
        }

        AddFrom(cells);
        if (headerCells is not null) AddFrom(headerCells);
        if (footerCells is not null) AddFrom(footerCells);

        // Returns one shared empty map, so callers must not cast and modify it.
        if (alphas.Count == 0)
            return EmptyExtGStateNames;

        // Sorting by value makes names stable across runs: alphas {200, 64} always give 64 → /GS0
        // and 200 → /GS1.
        var ordered = alphas.OrderBy(a => a).ToArray();
        var map = new Dictionary<byte, string>(ordered.Length);
        for (var i = 0; i < ordered.Length; i++)
            map[ordered[i]] = $"/GS{i}";
        return map;
    }

    /// <summary>
    /// Decide whether a layout box draws a paragraph's background fill instead of
    /// flowed text: a value-less, fragment-less box whose source is a paragraph
    /// with a background colour.
    /// </summary>
    public static bool IsParagraphBackground(LayoutBox box) =>
        box is { Value: null, Fragment: null } &&
        box.SourceElement is Paragraph { Style.BackgroundColor: not null };

    /// <summary>Encode each distinct image once, up front, assigning resource names.</summary>
    public static List<PdfImageData> PrepareImageData(IReadOnlyList<LayoutBox> imageBoxes)
    {
        var images = new List<PdfImageData>(imageBoxes.Count);
        for (var i = 0; i < imageBoxes.Count; i++)
        {
            var box = imageBoxes[i];
            var data = box.SourceElement switch
            {
                Image image => image.Data,
                VectorGraphic vector => vector.RasterizePng(box.Width, box.Height),
                _ => throw new InvalidOperationException(
                    $"Unexpected image box element {box.SourceElement?.GetType().Name}.")
            };
            // The name comes from the box's index, so /Im0, /Im1, … follow the order of
            // imageBoxes.
            images.Add(PdfImageEncoder.Prepare(data, box, $"/Im{i}"));
        }

        return images;
    }

    /// <summary>
    /// Map each hyperlink cell box to a Link annotation in PDF's bottom-left
    /// coordinate space (x right, y up), translating by the page/header origin.
    /// </summary>
    public static List<HyperlinkAnnotation> ComputeAnnotations(
        IReadOnlyList<LayoutBox> cells, float pageHeight, Thickness margin,
        float pageYOffset, float headerHeight = 0f)
    {
        var result = new List<HyperlinkAnnotation>();
        foreach (var box in cells)
        {
            if (box.SourceElement is not TextLink link)
                continue;

            var pdfX = margin.Left + box.X;
            // Flip the layout-document y (top-down) into PDF's bottom-up space.
            var pdfY = pageHeight - margin.Top - headerHeight - (box.Y - pageYOffset) - box.Height;
            result.Add(new HyperlinkAnnotation(pdfX, pdfY, box.Width, box.Height, link.Url));
        }

        return result;
    }
}

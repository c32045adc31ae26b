namespace Ellerel.Layout;

using Ellerel.Core;

/// <summary>
/// Resolves <see cref="Section"/> values into layout-ready geometry by filling null properties
/// from the <see cref="Document"/> defaults.
/// </summary>
internal static class SectionResolver
{
    /// <summary>Resolves document sections to complete, boundary-ready layout inputs.</summary>
    /// <param name="document">Document snapshot containing ordered sections and defaults.</param>
    /// <returns>Resolved sections in adopted document order.</returns>
    public static IReadOnlyList<ResolvedSection> Resolve(Document document)
    {
        var resolved = new List<ResolvedSection>();
        resolved.AddRange(document.Sections.Select(section =>
        {
            var elements = section.Elements;
            var pageSize = section.PageSize ?? document.PageSize;
            var orientation = section.Orientation ?? document.Orientation;
            // Orientation is applied after the page size is inherited, so a section orientation
            // also reorients the document's size.
            pageSize = ApplyOrientation(pageSize, orientation);
            var margin = section.Margin ?? document.Margin;
            // Section values replace document defaults wholesale; an empty section band clears the
            // default instead of falling back to it.
            var header = NormalizeEmpty(section.Header ?? document.PageHeader);
            var footer = NormalizeEmpty(section.Footer ?? document.PageFooter);
            // First-page bands are not normalized, so an empty one stays set and still overrides
            // the default band.
            var firstPageHeader = section.FirstPageHeader ?? document.FirstPageHeader;
            var firstPageFooter = section.FirstPageFooter ?? document.FirstPageFooter;
            var background = NormalizeEmpty(section.Background ?? document.PageBackground);

            return new ResolvedSection(
                elements, pageSize, margin, header, footer, firstPageHeader, firstPageFooter,
                background);
        }));

        return resolved.AsReadOnly();
    }

    /// <summary>Swaps the portrait dimensions when the requested orientation differs from them.</summary>
    public static PageSize ApplyOrientation(PageSize? size, PageOrientation? orientation)
    {
        // With no size or no orientation the size passes through unchanged, possibly null.
        if (size is null || orientation is null)
        {
            return size!;
        }

        // Dimensions are sorted by length, so the result does not depend on how the input was
        // oriented.
        float shortSide = Math.Min(size.Width, size.Height);
        float longSide = Math.Max(size.Width, size.Height);
        (float width, float height) = orientation.Value switch
        {
            PageOrientation.LANDSCAPE => (longSide, shortSide),
            _ => (shortSide, longSide),
        };

        // The input instance is reused when already in the requested orientation, e.g. 595 by 842
        // portrait stays as is; landscape gives 842 by 595.
        return size.Width == width && size.Height == height ? size : new PageSize(width, height);
    }

    // An empty band prints nothing — identical to no band at all — so it is normalized to null.
    private static PageBand? NormalizeEmpty(PageBand? band) =>
        band is { Children: { Count: 0 } } ? null : band;

    /// <summary>
    /// A background reporting itself empty paints nothing and is treated like no background.
    /// </summary>
    private static PageBackground? NormalizeEmpty(PageBackground? background) =>
        background?.IsEmpty == true ? null : background;
}

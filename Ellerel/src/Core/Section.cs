using System.Runtime.CompilerServices;

namespace Ellerel.Core;

/// <summary>
/// Null page settings and bands mean the section sets no value of its own for them.
/// </summary>
public sealed record Section(
    IReadOnlyList<IElement> Elements,
    PageSize? PageSize = null,
    PageOrientation? Orientation = null,
    Thickness? Margin = null,
    PageBand? Header = null,
    PageBand? Footer = null,
    PageBand? FirstPageHeader = null,
    PageBand? FirstPageFooter = null)
{
    /// <summary>Background colour or image drawn behind all page content and page bands.</summary>
    public PageBackground? Background { get; init; }
}

/// <summary>
/// Holds per-section page settings; each setter overwrites the earlier value, so the last call
/// wins.
/// </summary>
public sealed class SectionBuilder : BlockContainerBuilder<SectionBuilder>
{
    private PageSize? _pageSize;
    private PageOrientation? _orientation;
    private Thickness? _margin;
    private PageBand? _header;
    private PageBand? _footer;
    private PageBand? _firstPageHeader;
    private PageBand? _firstPageFooter;
    private PageBackground? _background;

    internal SectionBuilder()
    {
    }

    /// <summary>Overrides the document page size for this section.</summary>
    public SectionBuilder PageSize(PageSize pageSize)
    {
        ArgumentNullException.ThrowIfNull(pageSize);
        _pageSize = pageSize;
        return this;
    }

    /// <summary>Sets the page orientation for this section.</summary>
    public SectionBuilder Orientation(PageOrientation orientation)
    {
        // Orientation is stored as given and is not reconciled with the page size here.
        _orientation = orientation;
        return this;
    }

    /// <summary>Sets the page margins.</summary>
    public SectionBuilder Margin(Thickness margin)
    {
        _margin = margin;
        return this;
    }

    /// <summary>Sets equal page margins on all four sides.</summary>
    public SectionBuilder Margin(float all)
    {
        // A single value applies the same margin to all four sides, e.g. 20 gives left, top, right
        // and bottom of 20.
        _margin = new Thickness(all);
        return this;
    }

    /// <summary>Configures the default page header band.</summary>
    public SectionBuilder Header(
        Action<HeaderFooterBuilder> configure,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        // The band is built immediately from the callback, and the caller's location is passed
        // along for source capture.
        _header = BuildBand(configure, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Configures the default page footer band.</summary>
    public SectionBuilder Footer(
        Action<HeaderFooterBuilder> configure,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        _footer = BuildBand(configure, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Configures the header band used only on the first page.</summary>
    public SectionBuilder FirstPageHeader(
        Action<HeaderFooterBuilder> configure,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        // The first-page bands are kept separate from the default bands, so setting one does not
        // clear the other.
        _firstPageHeader = BuildBand(configure, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Configures the footer band used only on the first page.</summary>
    public SectionBuilder FirstPageFooter(
        Action<HeaderFooterBuilder> configure,
        [CallerFilePath] string? sourceFile = null,
        [CallerLineNumber] int sourceLine = 0)
    {
        _firstPageFooter = BuildBand(configure, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Configures the section background colour or image.</summary>
    public SectionBuilder PageBackground(Action<PageBackgroundBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        var builder = new PageBackgroundBuilder();
        configure(builder);
        // The builder's result replaces any earlier background for this section.
        _background = builder.BuildOrEmpty();
        return this;
    }

    /// <summary>
    /// Elements are copied, so later additions to the builder do not reach a section already built.
    /// </summary>
    internal Section Build() => new([.. _elements], _pageSize, _orientation, _margin, _header, _footer, _firstPageHeader, _firstPageFooter)
    {
        Background = _background,
    };
}

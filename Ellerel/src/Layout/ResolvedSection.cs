namespace Ellerel.Layout;

using Ellerel.Core;

/// <summary>
/// A <see cref="Section"/> after inheriting document-level page setup. Null inherited properties
/// are replaced with the document defaults so the section layout stage receives complete geometry.
/// </summary>
/// <param name="Elements">Section-local adopted body content, in authored order.</param>
/// <param name="PageSize">Effective page size in layout units.</param>
/// <param name="Margin">Effective page margins.</param>
/// <param name="Header">Default header for pages in the section.</param>
/// <param name="Footer">Default footer for pages in the section.</param>
/// <param name="FirstPageHeader">Optional special header for the first page of the section.</param>
/// <param name="FirstPageFooter">Optional special footer for the first page of the section.</param>
/// <param name="Background">Page-wide background painted behind the printable body area.</param>
internal sealed record ResolvedSection(
    IReadOnlyList<IElement> Elements,
    PageSize PageSize,
    Thickness Margin,
    PageBand? Header,
    PageBand? Footer,
    PageBand? FirstPageHeader,
    PageBand? FirstPageFooter,
    PageBackground? Background = null);

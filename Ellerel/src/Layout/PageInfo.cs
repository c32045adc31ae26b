using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// Geometry and content needed to paginate one section: its page size, margin, the
/// cumulative vertical offsets where pages break, and the optional header/footer
/// chrome (plus a distinct first-page variant).
/// </summary>
/// <remarks>
/// <para><c>BreakOffsets[i]</c> is the content-local y offset where page <c>i</c>
/// begins — each page's slice extends from <c>BreakOffsets[i]</c> to
/// <c>BreakOffsets[i + 1]</c>, with the last page running to the content's bottom
/// edge.</para>
/// </remarks>
internal sealed record PageInfo(
    float PageWidth,
    float PageHeight,
    Thickness Margin,
    IReadOnlyList<float> BreakOffsets,
    LayoutBox? HeaderBox = null,
    LayoutBox? FooterBox = null,
    float HeaderHeight = 0f,
    float FooterHeight = 0f,
    LayoutBox? FirstPageHeaderBox = null,
    LayoutBox? FirstPageFooterBox = null,
    float RowHeight = DocumentLayoutEngine.DEFAULT_ROW_HEIGHT,
    string? HyphenationLanguage = null,
    IReadOnlyDictionary<IElement, LayoutBox>? FootnoteBoxes = null);

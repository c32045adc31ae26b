using System;
using System.Collections.Generic;

namespace Ellerel.Renderers.Xlsx;

/// <summary>
/// Sheet layout ready for writing. Rows and columns are 1-based, and RowCount and ColumnCount give
/// the used extent that Dimension reports.
/// </summary>
internal sealed record XlsxGrid(
    IReadOnlyList<XlsxGridCell> Cells,
    IReadOnlyDictionary<int, float> ColumnWidths,
    int RowCount,
    int ColumnCount,
    XlsxStyleRegistry Styles,
    IReadOnlyList<XlsxHyperlink> Hyperlinks,
    string? OddHeader = null,
    string? OddFooter = null)
{
    /// <summary>
    /// Image anchors cannot be represented as normal layout cells, so they are kept as a sidecar extension.
    /// Older converter paths and equality-based tests can continue constructing this record positionally.
    /// </summary>
    public IReadOnlyList<XlsxImageAnchor> Images { get; init; } = [];

    /// <summary>Per-row height overrides in points for auto-grown rows (e.g. image-anchor rows).</summary>
    public IReadOnlyDictionary<int, float> RowHeights { get; init; } = new Dictionary<int, float>();

    /// <summary>
    /// Optional header emitted only on the first printed page. This supports surface/management-board
    /// reports that show period and currency before the detailed table but repeat normal table headings after
    /// the first printed page.
    /// </summary>
    public string? FirstHeader { get; init; }

    /// <summary>Optional footer emitted only on the first printed page.</summary>
    public string? FirstFooter { get; init; }

    /// <summary>
    /// Style index used for every cell in the sheet. Defaults to 0 (the numFmtId=0 /
    /// fontId=0 / fillId=0 / borderId=0 / type=None record that the formatter generates
    /// automatically). Set to a non-zero value to give the whole sheet a tinted
    /// background — Excel auto-detects data extent and only paints inside it, so the
    /// result is a per-sheet background with no chance of bleeding onto the next one.
    /// The dashboard converter uses this to mint per-panel-background sheets where each
    /// sheet gets its own tint, packing N panels vertically on one sheet instead of
    /// requiring N worksheets to preserve the visual stacking.
    /// </summary>
    public int BackgroundStyleIndex { get; init; }

    /// <summary>
    /// A one-by-one grid with no cells, so Dimension still comes out as a valid "A1:A1" range
    /// rather than an empty or zero-based one.
    /// </summary>
    public static XlsxGrid Empty { get; } = new(
        Array.Empty<XlsxGridCell>(),
        new Dictionary<int, float>(),
        1,
        1,
        new XlsxStyleRegistry(),
        Array.Empty<XlsxHyperlink>());

    /// <summary>
    /// Always anchored at A1. With RowCount 3 and ColumnCount 2 this gives "A1:B3", and it assumes
    /// both counts are at least 1.
    /// </summary>
    public string Dimension =>
        XlsxCellReference.Format(1, 1) + ":" + XlsxCellReference.Format(RowCount, ColumnCount);
}

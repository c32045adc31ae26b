using System.Collections.Generic;

namespace Ellerel.Renderers.Xlsx;

/// <summary>
/// Row and Column name the top-left anchor of the cell. A span of 1 in both directions is a single
/// cell.
/// </summary>
internal sealed record XlsxGridCell(
    int Row,
    int Column,
    string Value,
    int StyleIndex,
    int ColumnSpan = 1,
    int RowSpan = 1)
{
    /// <summary>
    /// Inclusive end. Row 3 with RowSpan 2 covers rows 3 and 4, so EndRow is 4. A span of 0 or less
    /// would put the end before the start.
    /// </summary>
    public int EndRow => Row + RowSpan - 1;
    public int EndColumn => Column + ColumnSpan - 1;
    public bool IsSpanning => ColumnSpan > 1 || RowSpan > 1;

    /// <summary>
    /// Per-position style overrides for merged cells produced by
    /// <see cref="RowSignatureMerger"/>.
    /// Keyed by 1-based (row, column) absolute coordinates; value is the styles.xml cellXfs index
    /// for that specific cell position. Empty (default) means "use <see cref="StyleIndex" /> for
    /// every position". When a merge crosses a style boundary (e.g. a kpi-banner whose sub-column
    /// cells each carry their own kpi-card fill, or a year-divider whose tail is uncolored) the
    /// merger populates this dict and the writer consults it per emitted-cell position, so each
    /// cell keeps its own styling instead of inheriting the merge anchor's. Positions not in the
    /// dict fall through to <see cref="StyleIndex" />.
    /// </summary>
    public IReadOnlyDictionary<(int, int), int>? PositionStyleIndexes { get; init; }
}

using Ellerel.Core;
using Ellerel.Fonts;

namespace Ellerel.Layout;

/// <summary>
/// Lays out a <see cref="Table"/> using the full grid model: each cell fills the next free column slot
/// in its row, and cells can span several columns (<see cref="TableCell.ColumnSpan"/>) and several rows
/// (<see cref="TableCell.RowSpan"/>). Row heights are derived from the cells themselves — row spans are
/// tracked through an occupancy grid so a multi-row cell that overflows its anchor row grows the last row
/// it covers instead of being dropped.
/// </summary>
internal static class TableLayout
{
    public static LayoutBox Layout(Table table, float y, float contentWidth, float minimumRowHeight,
        TextMeasurer measurer, Hyphenator? hyphenator = null, FootnoteContext? footnotes = null,
        FieldFormatter? fields = null)
    {
        // A table needs at least one column. Otherwise no slot could be placed and the widths
        // would be meaningless.
        if (table.ColumnCount <= 0)
        {
            throw new InvalidOperationException("Table column count must be greater than zero.");
        }

        var columns = new List<(bool, float)>();
        columns.AddRange(table.Columns.Select(column => (column.Kind == ColumnKind.FIXED, column.Value)));
        var columnWidths = ProportionalWidths.Distribute(columns, contentWidth);
        var columnXOffsets = ProportionalWidths.CumulativeOffsets(columnWidths);

        var (placedCells, rowHeights) = PlaceCells(table, columnWidths, columnXOffsets, minimumRowHeight,
            measurer, hyphenator, footnotes, fields);
        // This must run after PlaceCells has set every single-row height, because the deficit is
        // measured against those settled heights. Row-spanning cells are handled in list order, so
        // a later span sees growth made by an earlier one.
        GrowRowsForSpannedCells(placedCells, rowHeights);

        return EmitBoxes(table, y, contentWidth, placedCells, rowHeights);
    }

    /// <summary>
    /// Walks rows in order, placing every cell that belongs at each (row, column) slot: it consumes the
    /// next declared content cell whenever it isn't covered by an earlier row's row span, grows that cell's
    /// anchor-row height to its natural (wrapped content + padding) size when it doesn't use row span, and
    /// records the row span's cells in the occupancy grid so later rows skip them.
    /// </summary>
    private static (List<PlacedCell> PlacedCells, float[] RowHeights) PlaceCells(
        Table table, float[] columnWidths, float[] columnXOffsets, float minimumRowHeight, TextMeasurer measurer,
        Hyphenator? hyphenator, FootnoteContext? footnotes, FieldFormatter? fields)
    {
        var columnCount = table.ColumnCount;
        var rowCount = table.Rows.Count;
        var placedCells = new List<PlacedCell>();
        var rowHeights = new float[rowCount];
        Array.Fill(rowHeights, minimumRowHeight);

        // (row, column) slots already claimed by a cell's row span anchored in an earlier row.
        var occupied = new HashSet<(int Row, int Column)>();

        for (int r = 0; r < rowCount; r++)
        {
            var row = table.Rows[r];
            int cellIndex = 0;
            for (int c = 0; c < columnCount; c++)
            {
                // Slots claimed by an earlier row span take no declared cell, so this row's cells
                // shift right to the next free slot.
                if (occupied.Contains((r, c)))
                {
                    continue;
                }

                // Running out of declared cells ends the row early, and the remaining slots are
                // left empty with no box.
                if (cellIndex >= row.Cells.Count)
                {
                    break;
                }

                var cell = row.Cells[cellIndex++];

                // A span that runs past the last column would index past columnWidths below, so it
                // is rejected here.
                if (c + cell.ColumnSpan > columnCount)
                {
                    throw new InvalidOperationException(
                        $"Cell at row {r}, column {c} with ColumnSpan={cell.ColumnSpan} exceeds the table column count of {columnCount}.");
                }

                var x = columnXOffsets[c];
                float width = 0;
                for (int s = 0; s < cell.ColumnSpan; s++)
                {
                    width += columnWidths[c + s];
                }

                var padding = cell.Style?.Padding;
                // A missing padding side defaults to 4 on each edge. The same default is used in
                // NaturalHeight and EmitBoxes, so measured and emitted positions agree.
                var innerWidth = width - (padding?.Left ?? 4) - (padding?.Right ?? 4);
                var segments = WrapCellContent(cell, innerWidth, minimumRowHeight, measurer, hyphenator, footnotes, fields);

                // Only single-row cells feed their anchor row here. A spanning cell's height is
                // spread across its rows later, so adding it now would inflate the anchor row
                // alone.
                if (cell.RowSpan == 1)
                {
                    rowHeights[r] = Math.Max(rowHeights[r], NaturalHeight(segments, padding, ParagraphLayoutOptions.From(cell.Content.Style)));
                }

                placedCells.Add(new PlacedCell(cell, r, x, width, segments));

                for (int k = 1; k < cell.RowSpan; k++)
                {
                    for (int s = 0; s < cell.ColumnSpan; s++)
                    {
                        occupied.Add((r + k, c + s));
                    }
                }

                // This skips the extra columns a horizontal span covers. Together with the loop's
                // own increment, c lands just past the span; a cell at column 1 with ColumnSpan 3
                // continues at column 4.
                c += cell.ColumnSpan - 1;
            }

            // Leftover cells mean the row declared more cells than its free slots can hold. Spans
            // from earlier rows count against the total, so this is rejected rather than silently
            // dropped.
            if (cellIndex < row.Cells.Count)
            {
                throw new InvalidOperationException(
                    $"Row {r} has {row.Cells.Count} cells but only {cellIndex} column slot(s) are available in a table with {columnCount} column(s) (column spans and row spans from previous rows reduce the available slots).");
            }
        }

        return (placedCells, rowHeights);
    }

    /// <summary>
    /// Second pass: for each spanning cell whose natural height exceeds the combined height of the rows it
    /// covers, grows the last covered row by the deficit — the row height starting at its anchor row isn't
    /// enough to hold the cell, so the overflow is pushed into the row it would otherwise be clipped into.
    /// </summary>
    private static void GrowRowsForSpannedCells(List<PlacedCell> placedCells, float[] rowHeights)
    {
        int rowCount = rowHeights.Length;
        foreach (var placed in placedCells)
        {
            if (placed.Cell.RowSpan <= 1)
            {
                continue;
            }

            var padding = placed.Cell.Style?.Padding;
            var naturalHeight = NaturalHeight(placed.Segments, padding, ParagraphLayoutOptions.From(placed.Cell.Content.Style));
            // The span is clamped here so a RowSpan reaching past the table end still indexes a
            // real row; with 3 rows, a cell anchored at row 2 with RowSpan 4 gives min(6, 3) - 1 =
            // 2.
            int lastRow = Math.Min(placed.RowIndex + placed.Cell.RowSpan, rowCount) - 1; // clamps an over-declared span to the last row
            float combined = 0;
            for (int r = placed.RowIndex; r <= lastRow; r++)
            {
                combined += rowHeights[r];
            }

            if (naturalHeight > combined)
            {
                // Only the last covered row takes the deficit, so earlier rows keep the heights
                // set by their own cells. Example: rows of 20 and 20 against a natural height of
                // 55 make the second row 35.
                rowHeights[lastRow] += naturalHeight - combined;
            }
        }
    }

    private static float NaturalHeight(IReadOnlyList<CellSegment> segments, Thickness? padding, ParagraphLayoutOptions options)
    {
        var contentHeight = segments.Sum(segment => segment.Height) + options.SpacingBefore + options.SpacingAfter;
        return contentHeight + (padding?.Top ?? 4) + (padding?.Bottom ?? 4);
    }

    /// <summary>
    /// Splits the cell's content into text flow runs (wrapped within the cell's inner text width, with
    /// hyphenation) alternating with the blocks found there
    /// (<see cref="TextFlowComposer.SegmentChildren"/>) — and materialises a nested table as its own
    /// <see cref="LayoutBox"/> subtree at the measured inner width.
    /// </summary>
    private static IReadOnlyList<CellSegment> WrapCellContent(TableCell cell, float innerWidth, float minimumRowHeight, TextMeasurer measurer, Hyphenator? hyphenator, FootnoteContext? footnotes, FieldFormatter? fields)
    {
        var options = ParagraphLayoutOptions.From(cell.Content.Style);
        var lineWidth = Math.Max(0, innerWidth - options.IndentLeft - options.IndentRight);
        // A first-line indent as wide as the line or wider would leave no room for text, so it is
        // dropped to 0. EmitBoxes repeats this rule so wrapping and placement match.
        var firstLineIndent = options.IndentFirstLine < lineWidth ? options.IndentFirstLine : 0;
        var segments = new List<CellSegment>();
        bool first = true;

        foreach (var segment in TextFlowComposer.SegmentChildren(cell.Content.Children))
        {
            if (segment.Block is { } block)
            {
                var (blockWidth, blockHeight) = TextFlowComposer.MeasureBlock(block, lineWidth);
                segments.Add(new CellSegment(null, block, blockWidth, blockHeight));
                first = false;
                continue;
            }

            var lineIndent = first ? firstLineIndent : 0;
            var runs = TextFlowComposer.BuildInlineRuns(segment.Runs!, fields, footnotes);
            // The first-line width is passed only when there is an actual indent. Null lets the
            // line breaker use the full lineWidth for the first line too.
            var lines = LineBreaker.Wrap(runs, lineWidth, measurer, lineIndent > 0 ? lineWidth - lineIndent : null, hyphenator, cell.Content.Style?.Direction ?? default);
            float extraLeading = 0;
            // Extra leading is added between lines only, so n lines contribute n - 1 gaps and a
            // single line adds none.
            for (int i = 0; i < lines.Count - 1; i++)
            {
                extraLeading += options.ExtraLeading(lines[i].Height);
            }
            segments.Add(new CellSegment(lines, null, 0, 0, extraLeading));
            first = false;
        }

        // The nested table is laid out at y 0 and always appended after the flow segments.
        // EmitBoxes later shifts the whole subtree to its final position.
        if (cell.NestedTable is { } nested)
        {
            var nestedBox = Layout(nested, 0, lineWidth, minimumRowHeight, measurer, hyphenator, footnotes, fields);
            segments.Add(new CellSegment(null, null, 0, 0, 0, nestedBox));
        }

        return segments;
    }

    /// <summary>
    /// Builds the returned root box and one box per row (in row order, children laid out
    /// top-to-bottom by row-height offsets), then places every cell's box — spanning anchorRow..
    /// anchorRow+RowSpan-1 for height. A nested-table segment is shifted into place afterwards
    /// (<see cref="ShiftSubtree"/>); paragraph segments reuse the shared line/block emitters.
    /// </summary>
    private static LayoutBox EmitBoxes(Table table, float y, float contentWidth, List<PlacedCell> placedCells, float[] rowHeights)
    {
        int rowCount = rowHeights.Length;
        var rowOffsets = new float[rowCount];
        for (int r = 1; r < rowCount; r++)
        {
            rowOffsets[r] = rowOffsets[r - 1] + rowHeights[r - 1];
        }
        // An empty table has height 0. This avoids indexing the last element of an empty array.
        var tableHeight = rowCount > 0 ? rowOffsets[^1] + rowHeights[^1] : 0;

        var tableBox = new LayoutBox(0, y, contentWidth, tableHeight, table);
        var rowBoxes = new LayoutBox[rowCount];
        for (int r = 0; r < rowCount; r++)
        {
            rowBoxes[r] = new LayoutBox(0, y + rowOffsets[r], contentWidth, rowHeights[r], table.Rows[r]);
            tableBox.Children.Add(rowBoxes[r]);
        }

        foreach (var placed in placedCells)
        {
            var cell = placed.Cell;
            var cellTop = y + rowOffsets[placed.RowIndex];
            int lastRow = Math.Min(placed.RowIndex + cell.RowSpan, rowCount) - 1;
            float spannedHeight = 0;
            for (int r = placed.RowIndex; r <= lastRow; r++)
            {
                spannedHeight += rowHeights[r];
            }

            var cellBox = new LayoutBox(placed.X, cellTop, placed.Width, spannedHeight, cell, ParagraphPlainText.Flatten(cell.Content));
            var padding = cell.Style?.Padding;
            var paddingLeft = padding?.Left ?? 4;
            var paddingTop = padding?.Top ?? 4;
            var paddingRight = padding?.Right ?? 4;
            var paddingBottom = padding?.Bottom ?? 4;
            var innerWidth = placed.Width - paddingLeft - paddingRight;

            var options = ParagraphLayoutOptions.From(cell.Content.Style);
            var contentX = placed.X + paddingLeft + options.IndentLeft;
            var lineWidth = Math.Max(0, innerWidth - options.IndentLeft - options.IndentRight);
            var firstLineIndent = options.IndentFirstLine < lineWidth ? options.IndentFirstLine : 0;
            var contentHeight = options.SpacingBefore + placed.Segments.Sum(segment => segment.Height) + options.SpacingAfter;
            // Centring is the default for any alignment other than TOP or BOTTOM, including a
            // missing style. Content taller than the cell gives a negative offset and rises above
            // the cell's top.
            float contentTop = cell.Style?.VerticalAlignment switch
            {
                VerticalAlignment.TOP => cellTop + paddingTop,
                VerticalAlignment.BOTTOM => cellTop + spannedHeight - paddingBottom - contentHeight,
                _ => cellTop + ((spannedHeight - contentHeight) / 2),
            };

            // The cell's text style alignment wins over the cell style's horizontal alignment.
            // Either one can be overridden for a block by the block's own alignment.
            var explicitAlignment = cell.TextStyle?.Alignment ?? cell.Style?.HorizontalAlignment ?? default;
            var contentY = contentTop + options.SpacingBefore;
            bool first = true;
            foreach (var segment in placed.Segments)
            {
                if (segment.TableBox is { } tableBox_)
                {
                    // The nested subtree was built at x 0 and y 0, so shifting it by the content
                    // origin puts every descendant box in the cell.
                    ShiftSubtree(tableBox_, contentX, contentY);
                    cellBox.Children.Add(tableBox_);
                    contentY += tableBox_.Height;
                    first = false;
                    continue;
                }

                if (segment.Block is { } block)
                {
                    var blockAlignment = TextFlowComposer.BlockAlignment(block);
                    var blockX = (blockAlignment ?? explicitAlignment) switch
                    {
                        TextAlignment.CENTER => contentX + ((lineWidth - segment.BlockWidth) / 2),
                        TextAlignment.RIGHT => contentX + lineWidth - segment.BlockWidth,
                        _ => contentX,
                    };
                    cellBox.Children.Add(new LayoutBox(blockX, contentY, segment.BlockWidth, segment.BlockHeight, block));
                    contentY += segment.BlockHeight;
                    first = false;
                    continue;
                }

                contentY += TextFlowComposer.AppendFragmentBoxes(cellBox.Children, segment.Lines!,
                    contentX, contentY, lineWidth, explicitAlignment, first ? firstLineIndent : 0, options);
                first = false;
            }

            // A spanning cell is attached to its anchor row only, even though its height reaches
            // into later rows.
            rowBoxes[placed.RowIndex].Children.Add(cellBox);
        }

        return tableBox;
    }

    private static void ShiftSubtree(LayoutBox box, float deltaX, float deltaY)
    {
        box.X += deltaX;
        box.Y += deltaY;
        foreach (var child in box.Children)
        {
            ShiftSubtree(child, deltaX, deltaY);
        }
    }

    private sealed record PlacedCell(TableCell Cell, int RowIndex, float X, float Width, IReadOnlyList<CellSegment> Segments);

    /// <summary>
    /// One piece of a cell's flow content as it reaches the layout shell: either wrapped text
    /// <see cref="Lines"/> (a paragraph piece), a block (<see cref="Block"/> with its measured
    /// <see cref="BlockWidth"/>/<see cref="BlockHeight"/>), or an already-laid-out nested-table
    /// subtree (<see cref="TableBox"/>, positioned later in <see cref="EmitBoxes"/>). Exactly one
    /// field set marks the kind.
    /// </summary>
    private sealed record CellSegment(IReadOnlyList<TextLine>? Lines, IElement? Block, float BlockWidth, float BlockHeight, float ExtraLeading = 0, LayoutBox? TableBox = null)
    {
        /// <summary>
        /// Flow height: blocks and nested tables carry their measured heights; a
        /// text segment sums its lines plus <see cref="ExtraLeading"/>.
        /// </summary>
        public float Height => Lines == null ? (TableBox == null ? BlockHeight : TableBox.Height) : Lines.Sum(line => line.Height) + ExtraLeading;
    }
}

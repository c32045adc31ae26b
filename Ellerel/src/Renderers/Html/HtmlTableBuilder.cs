/*
 * Writes a model table as an HTML table: a colgroup when columns are declared, then thead, tbody
 * and tfoot sections split from the row list, each cell carrying its paragraph content and any
 * nested table. Every class comes from the shared HtmlStyleRegistry. Nested tables are written by
 * recursing into WriteTable with a context whose ContentWidth is the width of the grid columns the
 * cell covers, which needs the per-row column map from ComputeStartSlots. WriteRow separately lays
 * out side-by-side row items as flex children.
 */
using Ellerel.Layout;

namespace Ellerel.Renderers.Html;

/// <summary>
/// Emits <c>table</c> elements, with header and footer sections and nested
/// tables inside cells.
/// </summary>
internal static class HtmlTableBuilder
{
    public static void WriteTable(
        HtmlWriter w,
        HtmlStyleRegistry styles,
        Core.Table table,
        HtmlRenderContext ctx)
    {
        // Without declared columns there are no widths, so no colgroup is written and nested
        // tables inherit the full content width.
        var widths = table.Columns.Count > 0
            ? ProportionalWidths.Distribute([.. table.Columns.Select(c => (c.Kind == Core.ColumnKind.FIXED, c.Value))], ctx.ContentWidth)
            : null;

        var startSlots = ComputeStartSlots(table);

        w.Open("table");
        w.Line();

        WriteColgroup(w, styles, widths);

        // Leading header rows and trailing footer rows only.
        int headerCount = CountRepeating(table.Rows, Core.RowKind.HEADER, fromStart: true);
        int footerCount = CountRepeating(table.Rows, Core.RowKind.FOOTER, fromStart: false);

        // Never attempt a negative-length range.
        if (headerCount + footerCount > table.Rows.Count)
            footerCount = 0;

        // e.g. rows header, header, body, footer give thead rows 0 to 2, tbody 2 to 3 and tfoot 3
        // to 4, ends exclusive; an empty range writes no section.
        WriteSection(w, styles, table, ctx, "thead", 0, headerCount, "th", widths, startSlots);
        WriteSection(w, styles, table, ctx, "tbody", headerCount, table.Rows.Count - footerCount, "td", widths, startSlots);
        WriteSection(w, styles, table, ctx, "tfoot", table.Rows.Count - footerCount, table.Rows.Count, "td", widths, startSlots);

        w.Close("table");
        w.Line();
    }

    private static void WriteColgroup(HtmlWriter w, HtmlStyleRegistry styles, float[]? widths)
    {
        if (widths is null)
            return;

        w.Open("colgroup");
        foreach (var width in widths)
            w.Void("col", ("class", styles.GetColumnClass(width)));
        w.Close("colgroup");
        w.Line();
    }

    private static void WriteSection(
        HtmlWriter w, HtmlStyleRegistry styles, Core.Table table, HtmlRenderContext ctx,
        string tag, int start, int end, string cellTag, float[]? widths, int[][]? startSlots)
    {
        if (start >= end)
            return;

        w.Open(tag);
        w.Line();

        for (int i = start; i < end; i++)
            WriteTableRow(w, styles, table.Rows[i], ctx, cellTag, widths, startSlots is null ? null : startSlots[i]);

        w.Close(tag);
        w.Line();
    }

    private static void WriteTableRow(
        HtmlWriter w, HtmlStyleRegistry styles, Core.TableRow row, HtmlRenderContext ctx,
        string cellTag, float[]? widths, int[]? rowStartSlots)
    {
        w.Open("tr");

        for (int c = 0; c < row.Cells.Count; c++)
        {
            var cell = row.Cells[c];

            w.Open(cellTag,
                ("class", styles.GetCellClass(cell.Style)),
                ("colspan", cell.ColumnSpan > 1 ? cell.ColumnSpan.ToString(System.Globalization.CultureInfo.InvariantCulture) : null),
                ("rowspan", cell.RowSpan > 1 ? cell.RowSpan.ToString(System.Globalization.CultureInfo.InvariantCulture) : null));

            // Content is written unless the cell holds a nested table and no children of its own.
            if (cell.NestedTable is null || cell.Content.Children.Count > 0)
                HtmlParagraphBuilder.WriteParagraph(w, styles, cell.Content, ctx);

            if (cell.NestedTable is { } nested)
                WriteTable(w, styles, nested, ctx with { ContentWidth = InnerWidth(cell, c, widths, rowStartSlots, ctx) });

            w.Close(cellTag);
        }

        w.Close("tr");
        w.Line();
    }

    /// <summary>
    /// Width available to a nested table inside <paramref name="cell"/>: the
    /// sum of the grid columns the cell covers, less the cell's own horizontal
    /// padding.
    /// </summary>
    private static float InnerWidth(Core.TableCell cell, int cellIndex, float[]? widths, int[]? rowStartSlots, HtmlRenderContext ctx)
    {
        if (widths is null || rowStartSlots is null)
            return ctx.ContentWidth;

        int start = rowStartSlots[cellIndex];
        float width = 0f;
        // The loop stops at the grid's end, so a span reaching past the last column counts only
        // existing columns.
        for (int s = 0; s < cell.ColumnSpan && start + s < widths.Length; s++)
            width += widths[start + s];

        var padding = cell.Style?.Padding;
        // Each side falls back to 4 when no padding is set, e.g. columns of 100 and 150 with no
        // padding leave 242; the result never goes below zero.
        return Math.Max(0f, width - (padding?.Left ?? 4f) - (padding?.Right ?? 4f));
    }

    /// <summary>
    /// Grid starting column (0-based) of each cell in each row, honoring columns
    /// occupied by cells that span multiple rows. <c>null</c> when no cell has a
    /// nested table, since the map is needed only to measure those.
    /// </summary>
    private static int[][]? ComputeStartSlots(Core.Table table)
    {
        // Tables without any nested table skip building the map.
        if (!table.Rows.Any(r => r.Cells.Any(c => c.NestedTable is not null)))
            return null;

        int columnCount = table.Columns.Count;
        var occupied = new HashSet<(int Row, int Column)>();
        var result = new int[table.Rows.Count][];

        for (int r = 0; r < table.Rows.Count; r++)
        {
            var row = table.Rows[r];
            result[r] = new int[row.Cells.Count];

            for (int c = 0, col = 0; col < columnCount && c < row.Cells.Count; col++)
            {
                // A slot filled by a row-spanning cell above is skipped without consuming a cell,
                // e.g. a cell with RowSpan 2 at column 0 makes the next row's first cell start at
                // column 1.
                if (occupied.Contains((r, col)))
                    continue;

                var cell = row.Cells[c];
                result[r][c] = col;
                c++;

                // Marks only the rows below; the current row's spanned columns are passed over by
                // advancing col instead.
                for (int rs = 1; rs < cell.RowSpan; rs++)
                    for (int cs = 0; cs < cell.ColumnSpan; cs++)
                        occupied.Add((r + rs, col + cs));

                // Together with the loop's col++, this moves col past every column the cell spans.
                col += cell.ColumnSpan - 1;
            }
        }

        return result;
    }

    private static int CountRepeating(IReadOnlyList<Core.TableRow> rows, Core.RowKind kind, bool fromStart)
    {
        int count = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[fromStart ? i : rows.Count - 1 - i];
            // Counting stops at the first row of another kind or with a non-default Repeat, so
            // that row and all rows beyond it stay out of the count.
            if (row.Kind != kind || row.Repeat != default(Core.TableRowRepeat))
                break;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Emits a row of side-by-side items, each sized by its own class.
    /// </summary>
    public static void WriteRow(HtmlWriter w, HtmlStyleRegistry styles, Core.DocRow row, HtmlRenderContext ctx)
    {
        // The outer class is a fixed name and is not interned in the registry.
        w.Open("div", ("class", "pp-row"));
        w.Line();

        foreach (var item in row.Items)
        {
            w.Open("div", ("class", styles.GetRowItemClass(item)));
            HtmlParagraphBuilder.WriteParagraph(w, styles, item.Content, ctx);
            w.Close("div");
            w.Line();
        }

        w.Close("div");
        w.Line();
    }
}

/*
 * Converts a laid-out FlowDoc table into an OpenXML table. Build records each row box's kind and
 * repeat setting, then CreateGrid collects the cell boxes, leaving out nested tables and fragment
 * boxes, and groups their edges into shared column and row boundaries through CoordinateGrid so
 * each cell gets a one-based start position and a span. BuildTable walks every grid row and column
 * and emits a real cell, a vertical-merge continuation cell or an empty filler cell, so each row
 * covers the full grid. BuildCell either takes a short path for a lone text child or builds the
 * whole paragraph model, and it calls Build again for a nested table. BuildDocRowTable is a
 * separate single-row path that takes widths straight from the cell boxes.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Ellerel.Core;
using Ellerel.Layout;
using Ellerel.Renderers.Shared;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using TableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using TextAlignment = Ellerel.Core.TextAlignment;

namespace Ellerel.Renderers.Docx;

/// <summary>
/// Builds OpenXML <see cref="Table"/> elements from FlowDoc table layout boxes.
/// </summary>
/// <remarks>
/// Creates a table with a TableGrid and converts each <see cref="Ellerel.Core.TableRow"/>
/// and <see cref="Ellerel.Core.TableCell"/> element into its OpenXML counterpart. Row heights are emitted as
/// <c>atLeast</c> minimums; cell widths come from the computed 2D grid.
/// </remarks>
internal static class DocxTableBuilder
{
    /// <summary>
    /// Builds an OpenXML table from a FlowDoc table layout box and its logical 2D grid.
    /// </summary>
    public static Table Build(
        LayoutBox tableBox,
        IReadOnlyDictionary<string, string>? hyperlinkRelIds = null,
        IReadOnlyDictionary<IElement, ImageRef>? imageRefs = null,
        DateTimeOffset? renderDate = null,
        IReadOnlyDictionary<IElement, int>? footnoteNumbers = null)
    {
        // Entries are positional: BuildTable pairs entry i with grid row i + 1, so the pairing
        // depends on child order following top-down row order. Children whose source is not a
        // TableRow fall back to BODY with EVERY_PAGE, which never marks a repeating header because
        // only HEADER rows get one.
        var rowInfo = tableBox.Children
            .Select(rowBox => rowBox.SourceElement is Ellerel.Core.TableRow tableRow
                ? (tableRow.Kind, tableRow.Repeat)
                : (RowKind.BODY, TableRowRepeat.EVERY_PAGE))
            .ToArray();

        // BuildCell also reaches this line recursively for nested tables, passing along the same
        // lookup maps.
        return BuildTable(CreateGrid(tableBox), rowInfo, hyperlinkRelIds, imageRefs, renderDate, footnoteNumbers);
    }

    /// <summary>
    /// Builds a single-row DOCX table that represents one synthetic FlowDoc document field row.
    /// </summary>
    public static Table BuildDocRowTable(
        LayoutBox rowBox,
        IReadOnlyDictionary<string, string>? hyperlinkRelIds,
        IReadOnlyDictionary<IElement, ImageRef>? imageRefs = null,
        DateTimeOffset? renderDate = null,
        IReadOnlyDictionary<IElement, int>? footnoteNumbers = null)
    {
        // No coordinate grid is computed here: each child box becomes one grid column and one
        // cell, and both take the same twips value, so the grid and the cell widths cannot
        // disagree.
        var grid = new TableGrid();
        var row = new TableRow();

        foreach (var cellBox in rowBox.Children)
        {
            int widthTwips = DocxConversions.ToTwips(cellBox.Width);
            grid.Append(new GridColumn
            {
                Width = widthTwips.ToString(CultureInfo.InvariantCulture)
            });

            var cell = new TableCell(new TableCellProperties
            {
                TableCellWidth = new TableCellWidth
                {
                    Width = widthTwips.ToString(CultureInfo.InvariantCulture),
                    Type = TableWidthUnitValues.Dxa
                }
            });
            // A cell with no content still gets one empty paragraph, because an OpenXML table cell
            // must contain at least one paragraph.
            var paragraphs = DocxParagraphBuilder.BuildParagraphs(cellBox, hyperlinkRelIds, renderDate, imageRefs, footnoteNumbers);
            if (paragraphs.Count == 0)
            {
                paragraphs.Add(new Paragraph());
            }

            foreach (var paragraph in paragraphs)
            {
                cell.Append(paragraph);
            }

            row.Append(cell);
        }

        // The table gets empty TableProperties, so its look comes from the grid and the per-cell
        // properties alone.
        Table table = new(
            new TableProperties(),
            grid,
            row);
        return table;
    }

    /// <summary>
    /// Computes the top-down source grid for a FlowDoc table layout tree.
    /// </summary>
    private static DocxGrid CreateGrid(LayoutBox root)
    {
        List<(LayoutCell Cell, LayoutBox Box)> collected = new();
        // Cells are gathered in depth-first order, and each is paired with its layout box so
        // BuildCell can later find a nested table box inside it.
        CollectCells(root, collected);
        if (collected.Count == 0)
        {
            // An empty grid has no rows, so BuildTable emits a table with a grid but no rows.
            return DocxGrid.Empty;
        }

        // Every cell adds both its left and right edge as candidate boundaries, and the same goes
        // for top and bottom edges in the next line. For example, cells at X=0 width 100, X=100
        // width 50 and X=0 width 150 give the boundaries 0, 100 and 150, which become two column
        // tracks.
        IReadOnlyList<float> columnBoundaries = CoordinateGrid.Group(collected.SelectMany(entry => new[] { entry.Cell.X, entry.Cell.X + entry.Cell.Width }));
        IReadOnlyList<float> rowBoundaries = CoordinateGrid.Group(collected.SelectMany(entry => new[] { entry.Cell.Y, entry.Cell.Y + entry.Cell.Height }));
        IReadOnlyList<DocxGridTrack> columns = CreateTracks(columnBoundaries);
        IReadOnlyList<DocxGridTrack> rows = CreateTracks(rowBoundaries);
        var cellMap = new Dictionary<(int Row, int Column), DocxGridCell>();

        foreach ((LayoutCell cell, LayoutBox box) in collected)
        {
            // Adding one turns a zero-based boundary position into the one-based grid position
            // that BuildRow loops over. With the boundaries 0, 100 and 150, a cell at X=0 width
            // 150 gets column 1 and end 3, so a span of 2; Math.Max keeps the span at 1 when both
            // edges land on the same boundary.
            int column = CoordinateGrid.IndexOf(columnBoundaries, cell.X) + 1;
            int columnEnd = CoordinateGrid.IndexOf(columnBoundaries, cell.X + cell.Width) + 1;
            int row = CoordinateGrid.IndexOf(rowBoundaries, cell.Y) + 1;
            int rowEnd = CoordinateGrid.IndexOf(rowBoundaries, cell.Y + cell.Height) + 1;
            int columnSpan = Math.Max(1, columnEnd - column);
            int rowSpan = Math.Max(1, rowEnd - row);

            var gridCell = new DocxGridCell(row, column, rowSpan, columnSpan, cell.Value, cell.SourceElement, box);
            // The map is keyed by start position, so a later cell that starts at the same row and
            // column replaces the earlier one. The result is then sorted row-major.
            cellMap[(row, column)] = gridCell;
        }

        return new DocxGrid(rows, columns, cellMap.Values.OrderBy(cell => cell.Row).ThenBy(cell => cell.Column).ToArray());
    }

    /// <summary>
    /// Creates grid tracks from distinct coordinate boundaries.
    /// </summary>
    private static IReadOnlyList<DocxGridTrack> CreateTracks(IReadOnlyList<float> boundaries)
    {
        var tracks = new List<DocxGridTrack>();
        // From n boundaries come n - 1 tracks, each the gap between neighbours converted to twips;
        // for example, the boundaries 0, 100 and 150 give tracks of ToTwips(100) and ToTwips(50).
        for (int index = 0; index < boundaries.Count - 1; index++)
        {
            tracks.Add(new DocxGridTrack(DocxConversions.ToTwips(boundaries[index + 1] - boundaries[index])));
        }

        // With fewer than two boundaries there is no gap to measure, so a single track one point
        // wide is returned and the grid never has zero columns or rows.
        return tracks.Count == 0 ? new[] { new DocxGridTrack(DocxConversions.ToTwips(1f)) } : tracks;
    }

    /// <summary>
    /// Collects logical table cells from a layout tree without recursing through nested tables,
    /// which are emitted as nested OpenXML tables inside their parent cell.
    /// </summary>
    private static void CollectCells(LayoutBox box, List<(LayoutCell Cell, LayoutBox Box)> cells)
    {
        // A box that carries a fragment is skipped together with all of its children.
        if (box.Fragment is not null)
        {
            return;
        }

        // Any box with a value counts as a cell. Recursion still goes on into its children, so a
        // cell box that holds value-bearing descendants would add those as well.
        if (box.Value is not null)
        {
            cells.Add((new LayoutCell(box.X, box.Y, box.Width, box.Height, box.Value, box.SourceElement), box));
        }

        foreach (LayoutBox child in box.Children)
        {
            // Nested table boxes are left out, so their cells do not land in this grid; BuildCell
            // turns them into their own table through Build.
            if (child.SourceElement is Ellerel.Core.Table)
            {
                continue;
            }

            CollectCells(child, cells);
        }
    }

    /// <summary>
    /// Assembles a DOCX table from a grid and a parallel row-info list.
    /// </summary>
    private static Table BuildTable(
        DocxGrid grid,
        IReadOnlyList<(RowKind Kind, TableRowRepeat Repeat)> rowInfo,
        IReadOnlyDictionary<string, string>? hyperlinkRelIds = null,
        IReadOnlyDictionary<IElement, ImageRef>? imageRefs = null,
        DateTimeOffset? renderDate = null,
        IReadOnlyDictionary<IElement, int>? footnoteNumbers = null)
    {
        // The grid comes before any row because BuildRow sizes cells from the same column tracks
        // that BuildTableGrid writes out.
        var table = new Table(
            new TableProperties(),
            BuildTableGrid(grid));

        // Rows run from 1 to the track count. Rows past the end of rowInfo, for instance when
        // boundary grouping yields more tracks than row boxes, fall back to non-repeating body
        // rows.
        for (int row = 1; row <= grid.Rows.Count; row++)
        {
            (RowKind kind, TableRowRepeat repeat) = row <= rowInfo.Count
                ? rowInfo[row - 1]
                : (RowKind.BODY, TableRowRepeat.EVERY_PAGE);
            table.Append(BuildRow(grid, row, kind, repeat, hyperlinkRelIds, imageRefs, renderDate, footnoteNumbers));
        }

        return table;
    }

    /// <summary>
    /// Builds the physical table grid from source column widths.
    /// </summary>
    private static TableGrid BuildTableGrid(DocxGrid grid)
    {
        var tableGrid = new TableGrid();
        foreach (DocxGridTrack column in grid.Columns)
        {
            // Track sizes are already in twips, so they are written out unchanged as grid column
            // widths.
            tableGrid.Append(new GridColumn
            {
                Width = column.Size.ToString(CultureInfo.InvariantCulture)
            });
        }

        return tableGrid;
    }

    /// <summary>
    /// Builds a table row, including vertical-merge continuation cells.
    /// </summary>
    private static TableRow BuildRow(DocxGrid grid, int row, RowKind kind, TableRowRepeat repeat, IReadOnlyDictionary<string, string>? hyperlinkRelIds = null, IReadOnlyDictionary<IElement, ImageRef>? imageRefs = null, DateTimeOffset? renderDate = null, IReadOnlyDictionary<IElement, int>? footnoteNumbers = null)
    {
        // The row height comes from the row track, so a row that a tall row-spanning cell passes
        // through still gets only its own track height.
        var tableRow = new TableRow(
            BuildRowProperties(grid.Rows[row - 1].Size, kind, repeat));
        int column = 1;

        // Each branch moves the column forward by the span it filled, so every grid column is
        // covered exactly once per row. The continuation check comes first because a position
        // under a row-spanning cell from an earlier row belongs to that cell, not to a new one.
        while (column <= grid.Columns.Count)
        {
            if (grid.TryGetVerticalMergeContinuation(row, column, out DocxGridCell continuation))
            {
                // A continuation cell gets an empty value and no lookup maps, because its content
                // was already written in the row where the merge starts.
                tableRow.Append(BuildCell(grid, continuation, string.Empty, DocxVerticalMerge.CONTINUE));
                column += continuation.ColumnSpan;
                continue;
            }

            if (grid.TryGetCell(row, column, out DocxGridCell cell))
            {
                // A cell spanning more than one row starts a vertical merge, and the rows below
                // then emit continuation cells for it.
                var verticalMerge = cell.RowSpan > 1 ? DocxVerticalMerge.RESTART : DocxVerticalMerge.NONE;
                tableRow.Append(BuildCell(grid, cell, cell.Value, verticalMerge, hyperlinkRelIds, imageRefs, renderDate, footnoteNumbers));
                column += cell.ColumnSpan;
                continue;
            }

            // A gap in the grid gets a one-by-one filler cell with no source element, which
            // BuildCell renders as an empty plain paragraph.
            tableRow.Append(BuildCell(grid, new DocxGridCell(row, column, 1, 1, string.Empty, null, null), string.Empty, DocxVerticalMerge.NONE));
            column++;
        }

        return tableRow;
    }

    /// <summary>
    /// Builds minimum row height with explicit header repetition.
    /// </summary>
    private static TableRowProperties BuildRowProperties(int height, RowKind kind, TableRowRepeat repeat)
    {
        // An atLeast height lets the row grow with its content. The height is the track size in
        // twips, cast to uint.
        var rowProperties = new TableRowProperties(
            new TableRowHeight
            {
                Val = (uint)height,
                HeightType = HeightRuleValues.AtLeast
            });

        // Only a header row set to repeat on every page gets the TableHeader mark, which makes
        // Word repeat it at the top of each page.
        if (kind == RowKind.HEADER && repeat == TableRowRepeat.EVERY_PAGE)
        {
            rowProperties.Append(new TableHeader());
        }

        return rowProperties;
    }

    /// <summary>
    /// Builds a <see cref="TableCell"/> from a 2D grid cell.
    /// For nested tables the cell contains the nested table; for text cells it contains a paragraph.
    /// </summary>
    private static TableCell BuildCell(
        DocxGrid grid,
        DocxGridCell cell,
        string value,
        DocxVerticalMerge verticalMerge,
        IReadOnlyDictionary<string, string>? hyperlinkRelIds = null,
        IReadOnlyDictionary<IElement, ImageRef>? imageRefs = null,
        DateTimeOffset? renderDate = null,
        IReadOnlyDictionary<IElement, int>? footnoteNumbers = null)
    {
        // Single plain text child: emit a simple formatted paragraph.
        if (cell.SourceElement is Ellerel.Core.TableCell { Content.Children.Count: 1 } t && t.Content.Children[0] is Ellerel.Core.Text && t.Content.Style is null && t.NestedTable is null)
        {
            // This path writes the grid cell's value string with the cell's text style. The check
            // that Content has no style makes sure no paragraph-level formatting is dropped by
            // taking this shortcut.
            return new TableCell(
                BuildCellProperties(grid, cell, verticalMerge, t.Style),
                BuildCellParagraph(value, t.TextStyle, t.Style?.HorizontalAlignment));
        }
        if (cell.SourceElement is Ellerel.Core.TableCell cellElement)
        {
            // The paragraph background is removed through a record copy, so the model's own
            // paragraph stays unchanged, and only the cell style produces shading, through
            // BuildCellProperties.
            Ellerel.Core.Paragraph paragraph = cellElement.Content;
            if (paragraph.Style is { BackgroundColor: not null } paragraphStyle)
            {
                paragraph = paragraph with
                {
                    Style = paragraphStyle with { BackgroundColor = null }
                };
            }

            // A cell that has a nested table and no text gets no leading paragraphs, so the nested
            // table comes first. A continuation cell carries none of the content either.
            var paragraphs = (cellElement.NestedTable is not null && paragraph.Children.Count == 0) || verticalMerge == DocxVerticalMerge.CONTINUE
                ? new List<Paragraph>()
                : DocxParagraphBuilder.BuildParagraphsFromModel(paragraph, hyperlinkRelIds, renderDate, imageRefs, footnoteNumbers);
            // Cell alignment is applied with ??=, so it fills in only where a paragraph has no
            // justification yet, and paragraph-level alignment wins.
            if (cellElement.Style?.HorizontalAlignment is { } cellAlignment)
            {
                foreach (Paragraph docxParagraph in paragraphs)
                {
                    docxParagraph.ParagraphProperties ??= new ParagraphProperties();
                    docxParagraph.ParagraphProperties.Justification ??= new Justification { Val = DocxParagraphBuilder.MapAlignment(cellAlignment) };
                }
            }

            // Every cell needs at least one paragraph. A cell with a nested table instead gets its
            // paragraph after the table, unless it continues a merge and holds no table.
            if (paragraphs.Count == 0 && (cellElement.NestedTable is null || verticalMerge == DocxVerticalMerge.CONTINUE))
            {
                paragraphs.Add(new Paragraph());
            }

            // Paragraphs come first and any nested table after them, so a cell with leading text
            // shows that text above the table.
            var tableCell = new TableCell(BuildCellProperties(grid, cell, verticalMerge, cellElement.Style));
            foreach (Paragraph docxParagraph in paragraphs)
            {
                tableCell.Append(docxParagraph);
            }

            // The nested table is built from the first child box whose source is a Table. Because
            // a cell must end with a paragraph, an empty paragraph with zero spacing follows the
            // nested table and adds as little height as it can.
            if (cellElement.NestedTable is not null && verticalMerge != DocxVerticalMerge.CONTINUE)
            {
                LayoutBox? nestedBox = cell.Box?.Children.FirstOrDefault(c => c.SourceElement is Ellerel.Core.Table);
                if (nestedBox is not null)
                {
                    tableCell.Append(Build(nestedBox, hyperlinkRelIds, imageRefs, renderDate, footnoteNumbers));
                    var trailingParagraph = new Paragraph();
                    DocxParagraphBuilder.ApplyZeroSpacing(trailingParagraph);
                    tableCell.Append(trailingParagraph);
                }
            }

            return tableCell;
        }

        // A cell with no source TableCell, such as a grid filler, gets one unstyled paragraph that
        // holds the value.
        return new TableCell(
            BuildCellProperties(grid, cell, verticalMerge),
            BuildCellParagraph(value));
    }

    /// <summary>
    /// Builds cell width, spans, vertical merge, and optional cell style properties.
    /// </summary>
    private static TableCellProperties BuildCellProperties(
        DocxGrid grid,
        DocxGridCell cell,
        DocxVerticalMerge verticalMerge,
        CellStyle? cellStyle = null)
    {
        // The cell width is the grid width for the columns it spans, written in dxa (twentieths of
        // a point).
        var props = new TableCellProperties(new TableCellWidth
        {
            Width = grid.GetColumnWidth(cell.Column, cell.ColumnSpan).ToString(CultureInfo.InvariantCulture),
            Type = TableWidthUnitValues.Dxa
        });

        if (cellStyle?.Border is { } border)
        {
            props.TableCellBorders = BuildCellBorders(border);
        }

        if (cellStyle?.BackgroundColor is { } background)
        {
            // The Clear pattern with an auto colour shows the fill colour as a solid background.
            props.Shading = new Shading
            {
                Val = ShadingPatternValues.Clear,
                Color = "auto",
                Fill = DocxConversions.ToOpaqueHex(background)
            };
        }

        if (cellStyle?.Padding is { } padding)
        {
            props.TableCellMargin = BuildCellMargins(padding);
        }

        if (cellStyle?.VerticalAlignment is { } verticalAlignment)
        {
            // Any vertical alignment other than TOP or BOTTOM maps to center.
            props.TableCellVerticalAlignment = new TableCellVerticalAlignment
            {
                Val = verticalAlignment switch
                {
                    VerticalAlignment.TOP => TableVerticalAlignmentValues.Top,
                    VerticalAlignment.BOTTOM => TableVerticalAlignmentValues.Bottom,
                    _ => TableVerticalAlignmentValues.Center,
                }
            };
        }

        if (cell.ColumnSpan > 1)
        {
            props.GridSpan = new GridSpan { Val = cell.ColumnSpan };
        }

        if (verticalMerge != DocxVerticalMerge.NONE)
        {
            // A restart carries an explicit Val. A continuation leaves Val null, and a vMerge
            // element without a value means the cell continues the merge above.
            props.VerticalMerge = new VerticalMerge
            {
                Val = verticalMerge == DocxVerticalMerge.RESTART ? MergedCellValues.Restart : null
            };
        }

        return props;
    }

    /// <summary>
    /// Builds OpenXML per-edge cell borders from a FlowDoc cell border.
    /// </summary>
    private static TableCellBorders BuildCellBorders(CellBorder border)
    {
        // With no border colour set, the border is drawn in black.
        string color = DocxConversions.ToOpaqueHex(border.Color ?? Colors.Black);
        BorderValues docxStyle = DocxConversions.ToBorderValue(border.Style);
        var borders = new TableCellBorders();

        // Each edge is written only when its width is positive, so a zero-width edge is left out
        // and the table or style default applies to it.
        if (border.Top > 0)
        {
            borders.TopBorder = new TopBorder
            {
                Val = docxStyle,
                Size = SizeInEighthPoints(border.Top),
                Space = 0,
                Color = color
            };
        }

        if (border.Left > 0)
        {
            borders.LeftBorder = new LeftBorder
            {
                Val = docxStyle,
                Size = SizeInEighthPoints(border.Left),
                Space = 0,
                Color = color
            };
        }

        if (border.Bottom > 0)
        {
            borders.BottomBorder = new BottomBorder
            {
                Val = docxStyle,
                Size = SizeInEighthPoints(border.Bottom),
                Space = 0,
                Color = color
            };
        }

        if (border.Right > 0)
        {
            borders.RightBorder = new RightBorder
            {
                Val = docxStyle,
                Size = SizeInEighthPoints(border.Right),
                Space = 0,
                Color = color
            };
        }

        return borders;
    }

    /// <summary>
    /// OpenXML measures border size in eighths of a point. The value is truncated and then kept at
    /// 1 or more: 0.75pt gives 6, and 0.1pt gives 0, which is raised to 1.
    /// </summary>
    private static uint SizeInEighthPoints(float widthInPoints)
        => (uint)Math.Max(1, (int)(widthInPoints * 8));

    /// <summary>
    /// Each padding side becomes a cell margin in twips with the dxa unit.
    /// </summary>
    private static TableCellMargin BuildCellMargins(Thickness padding)
        => new()
        {
            TopMargin = new TopMargin
            {
                Width = DocxConversions.ToTwips(padding.Top).ToString(CultureInfo.InvariantCulture),
                Type = TableWidthUnitValues.Dxa
            },
            LeftMargin = new LeftMargin
            {
                Width = DocxConversions.ToTwips(padding.Left).ToString(CultureInfo.InvariantCulture),
                Type = TableWidthUnitValues.Dxa
            },
            BottomMargin = new BottomMargin
            {
                Width = DocxConversions.ToTwips(padding.Bottom).ToString(CultureInfo.InvariantCulture),
                Type = TableWidthUnitValues.Dxa
            },
            RightMargin = new RightMargin
            {
                Width = DocxConversions.ToTwips(padding.Right).ToString(CultureInfo.InvariantCulture),
                Type = TableWidthUnitValues.Dxa
            }
        };

    /// <summary>
    /// Builds a minimal cell paragraph with optional formatting and horizontal alignment.
    /// </summary>
    private static Paragraph BuildCellParagraph(string value, TextStyle? style = null, TextAlignment? cellHorizontalAlignment = null)
    {
        var paragraph = new Paragraph();
        // The text style's own alignment wins over the cell's horizontal alignment, and with
        // neither set the paragraph gets no justification.
        TextAlignment? alignment = style?.Alignment ?? cellHorizontalAlignment;
        if (alignment is { } textAlignment)
        {
            paragraph.ParagraphProperties = new ParagraphProperties(
                new Justification
                {
                    Val = DocxParagraphBuilder.MapAlignment(textAlignment)
                });
        }

        // Zero spacing is always applied. A run is added only for a non-empty value, so an empty
        // cell keeps a paragraph with no run.
        DocxParagraphBuilder.ApplyZeroSpacing(paragraph);
        if (value.Length > 0)
        {
            paragraph.Append(DocxParagraphBuilder.BuildRun(style, value));
        }

        return paragraph;
    }
}

using System.Globalization;
using System.Text;
using Ellerel.Core;
using Ellerel.Fonts;
using Ellerel.Fonts.Shared;
using Ellerel.Layout;
using Ellerel.Renderers.Shared;

namespace Ellerel.Renderers.Xlsx;

// Translates a LayoutBox tree into an XLSX grid: header rows, body rows,
// footnote rows and footer rows, with one column per distinct x coordinate.
// Images and vector graphics are anchored over the grid rather than stored in
// cells.
internal sealed class XlsxGridBuilder
{
   /// <summary>
   /// For example, 72 layout units become 914400 EMU.
   /// </summary>
   private const long EMU_PER_LAYOUT_UNIT = 12700; // DrawingML point→EMU factor.

   private readonly Dictionary<(int Row, int Column), XlsxGridCell> _cellsByReference = new();
   private readonly Dictionary<int, float> _columnWidths = new();
   private readonly XlsxStyleRegistry _styles;
   private readonly List<XlsxHyperlink> _hyperlinks = [];
   private readonly List<XlsxImageAnchor> _images = [];
   private readonly IReadOnlyList<float> _xCoordinates;
   private readonly Dictionary<int, float> _rowHeights = new();  // layout-unit heights per grid row
   private IReadOnlyDictionary<IElement, int> _footnoteNumbers = new Dictionary<IElement, int>();
   private DateTimeOffset _renderDate;

   private XlsxGridBuilder(IReadOnlyList<float> xCoordinates, XlsxStyleRegistry styles)
   {
      _xCoordinates = xCoordinates;
      _styles = styles;
   }

   public static XlsxGrid Build(LayoutBox root, DateTimeOffset? renderDate = null,
      XlsxStyleRegistry? styles = null, IReadOnlyList<FootnoteEntry>? footnotes = null)
   {
      // The page background becomes the sheet background rather than a cell fill.
      XlsxStyleRegistry resolvedStyles = styles ?? new XlsxStyleRegistry();
      // A solid colour wins; otherwise the gradient's leading stop stands in,
      // since spreadsheets have no gradient fill for the sheet.
      PageBackground? pageBackground = root.Background;
      resolvedStyles.SheetBackground = pageBackground?.Color ?? pageBackground?.Gradient?.Stops[0].Color;

      // Bands that contain fields become print header/footer text (odd pages
      // and, where present, the first page); plain bands become grid rows.
      string? oddHeader = null;
      string? oddFooter = null;
      string? firstHeader = null;
      string? firstFooter = null;
      DateTimeOffset date = renderDate ?? FieldResolver.ResolveRenderDate(null);
      // Keyed by instance, so two footnotes with equal content still keep their own numbers.
      var numbers = new Dictionary<IElement, int>(ReferenceEqualityComparer.Instance);
      foreach (FootnoteEntry entry in footnotes ?? [])
      {
         numbers[entry.Note] = entry.Number;
      }

      var headerCells = new List<LayoutCell>();
      LayoutBox? headerBox = root.Pages?.HeaderBox;
      if (headerBox is not null)
      {
         // A band that contains fields cannot be grid cells, because fields vary per printed page.
         if (headerBox.SourceElement is PageBand { } headerBand && FieldResolver.ContainsFields(headerBand))
         {
            // Composed onto the print area as header text; cannot become grid cells.
            oddHeader = XlsxHeaderFooterText.Build(headerBand, date);
            // A first-page header is only composed when the odd header became print text.
            // Otherwise it is ignored.
            if (root.Pages?.FirstPageHeaderBox?.SourceElement is PageBand firstHeaderBand)
            {
               firstHeader = XlsxHeaderFooterText.Build(firstHeaderBand, date);
            }
         }
         else
         {
            CollectCells(headerBox, headerCells, numbers, date);
         }
      }

      var cells = new List<LayoutCell>();
      CollectCells(root, cells, numbers, date);
      var footerCells = new List<LayoutCell>();
      LayoutBox? footerBox = root.Pages?.FooterBox;
      if (footerBox is not null)
      {
         if (footerBox.SourceElement is PageBand { } footerBand && FieldResolver.ContainsFields(footerBand))
         {
            oddFooter = XlsxHeaderFooterText.Build(footerBand, date);
            if (root.Pages?.FirstPageFooterBox?.SourceElement is PageBand firstFooterBand)
            {
               firstFooter = XlsxHeaderFooterText.Build(firstFooterBand, date);
            }
         }
         else
         {
            CollectCells(footerBox, footerCells, numbers, date);
         }
      }

      // Images are anchored positioned elements, not grid data: an image anywhere in the
      // body, or in a band that stayed in the grid, with no other cell content would
      // otherwise leave the sheet empty.
      var imageBoxes = new List<LayoutBox>();
      CollectImageBoxes(root, imageBoxes);
      if (oddHeader is null && headerBox is not null)
      {
         CollectImageBoxes(headerBox, imageBoxes);
      }

      if (oddFooter is null && footerBox is not null)
      {
         CollectImageBoxes(footerBox, imageBoxes);
      }

      bool hasImages = imageBoxes.Count > 0;

      if (headerCells.Count == 0 && cells.Count == 0 && footerCells.Count == 0 && !hasImages)
      {
         // Carry the sheet background over onto the empty grid.
         int backgroundIndex = resolvedStyles.GetSheetBackgroundStyleIndex();
         resolvedStyles.SheetBackground = null;
         return XlsxGrid.Empty with
         {
            Styles = resolvedStyles,
            OddHeader = oddHeader,
            OddFooter = oddFooter,
            FirstHeader = firstHeader,
            FirstFooter = firstFooter,
            BackgroundStyleIndex = backgroundIndex
         };
      }

      var builder = new XlsxGridBuilder(
         CoordinateGrid.Group(headerCells.Concat(cells).Concat(footerCells).Select(cell => cell.X)),
         resolvedStyles)
      {
         _footnoteNumbers = numbers,
         _renderDate = date
      };
      // A band is passed for image anchoring only when it stayed in the grid. A band turned into
      // print text passes null, so its images are not anchored.
      return builder.BuildGrid(root, headerCells, footerCells,
         oddHeader is null ? root.Pages?.HeaderBox : null,
         oddFooter is null ? root.Pages?.FooterBox : null,
         footnotes ?? Array.Empty<FootnoteEntry>()) with
      {
         OddHeader = oddHeader,
         OddFooter = oddFooter,
         FirstHeader = firstHeader,
         FirstFooter = firstFooter
      };
   }

   private XlsxGrid BuildGrid(LayoutBox root, List<LayoutCell> headerCells, List<LayoutCell> footerCells,
      LayoutBox? headerImageSource = null, LayoutBox? footerImageSource = null,
      IReadOnlyList<FootnoteEntry>? footnotes = null)
   {
      // One grid row per distinct header/footer band y-coordinate, so a
      // multi-row band keeps its rows.
      IReadOnlyList<float> headerRows = CoordinateGrid.Group(headerCells.Select(cell => cell.Y));
      IReadOnlyList<float> footerRows = CoordinateGrid.Group(footerCells.Select(cell => cell.Y));
      int headerRowCount = headerRows.Count;

      foreach (var layoutCell in headerCells)
      {
         AddCell(layoutCell, CoordinateGrid.IndexOf(headerRows, layoutCell.Y) + 1);
      }

      AnchorBandImages(headerImageSource, headerRows, rowOffset: 0);  // header band occupies grid rows 1..headerRowCount

      int bodyRow = AddBodyCells(root, headerRowCount);
      // Footnotes start right after the last body row, and their row count is added to bodyRow.
      bodyRow += AddFootnoteRows(footnotes ?? Array.Empty<FootnoteEntry>(), headerRowCount + bodyRow);

      foreach (var layoutCell in footerCells)
      {
         // Footer rows follow the header, the body and any footnote rows, because bodyRow already
         // includes the footnote rows.
         AddCell(layoutCell, headerRowCount + bodyRow + CoordinateGrid.IndexOf(footerRows, layoutCell.Y) + 1);
      }

      AnchorBandImages(footerImageSource, footerRows, rowOffset: headerRowCount + bodyRow);

      XlsxGridCell[] cells = _cellsByReference.Values
                                              .OrderBy(cell => cell.Row)
                                              .ThenBy(cell => cell.Column)
                                              .ToArray();

      // Resolve the sheet background's style index, then clear the registry's
      // sheet background.
      int backgroundIndex = _styles.GetSheetBackgroundStyleIndex();
      _styles.SheetBackground = null;

      return new XlsxGrid(
         cells,
         _columnWidths,
         Math.Max(1, headerRowCount + bodyRow + footerRows.Count),
         Math.Max(1, _xCoordinates.Count),
         _styles,
         _hyperlinks)
      {
         Images = _images,
         RowHeights = _rowHeights,
         BackgroundStyleIndex = backgroundIndex
      };
   }

   private int AddFootnoteRows(IReadOnlyList<FootnoteEntry> footnotes, int rowOffset)
   {
      if (footnotes.Count == 0)
      {
         return 0;
      }

      // For example, if the body ends at grid row 10, row 11 stays blank and two notes land on
      // rows 12 and 13.
      int row = rowOffset + 2;  // first grid row is 1; skip a blank beneath the body
      foreach (FootnoteEntry entry in footnotes)
      {
         // Each note becomes "number text", for example "3 See appendix", with its newlines
         // flattened to spaces so it fits one cell. The zero X places it in the first column.
         string text = entry.Number.ToString(CultureInfo.InvariantCulture) + " " + ParagraphPlainText.Flatten(entry.Note.Content).Replace('\n', ' ');
         AddCell(new LayoutCell(0, 0, 0, 0, text, entry.Note.Content.Children.Count > 0 ? entry.Note.Content.Children[0] : null, null), row++);
      }

      // The count covers the blank separator row plus one row per note, so the caller's row total
      // stays aligned with the rows used.
      return footnotes.Count + 1;
   }

   private int AddBodyCells(LayoutBox root, int headerRowCount)
   {
      int bodyRow = 0;
      foreach (var child in root.Children)
      {
         int currentRow = headerRowCount + bodyRow;

         // A table of contents adds no rows to the grid.
         if (child.SourceElement is TableOfContents)
         {
            continue;
         }

         // Graphics have no cells: anchor each one over the grid at its layout
         // position, on a row of its own sized to the graphic's height.
         if (child.SourceElement is Image or VectorGraphic)
         {
            (int anchorColumn, long columnOffsetEmu) = AnchorX(child.X);
            (byte[] png, byte[]? svg) = AnchorData(child);
            _images.Add(new XlsxImageAnchor(currentRow, anchorColumn,
               (long)(child.Width * EMU_PER_LAYOUT_UNIT), (long)(child.Height * EMU_PER_LAYOUT_UNIT),
                png, columnOffsetEmu, svg));
            // Cell rows are 1-based (AddCell is given offset + 1), so the height of this
            // image-only row is keyed at currentRow + 1, while the anchor itself takes currentRow.
            _rowHeights[currentRow + 1] = child.Height;  // heuristic row size for image-only rows
            bodyRow++;
            continue;
         }

         bodyRow += child.SourceElement is DocRow
            ? AddDocRowCells(child, currentRow)
            : AddFlowSegmentCells(child, currentRow);
      }

      return bodyRow;
   }

   private int AddDocRowCells(LayoutBox docRowBox, int rowOffset)
   {
      int rowSpan = 0;
      foreach (LayoutBox columnBox in docRowBox.Children)
      {
         var columnCells = new List<LayoutCell>();
         CollectCells(columnBox, columnCells, _footnoteNumbers, _renderDate);
         // Sorted by Y so that the nth cell of this column lands on the nth row after rowOffset.
         columnCells.Sort((a, b) => a.Y.CompareTo(b.Y));

         for (int i = 0; i < columnCells.Count; i++)
         {
            AddCell(columnCells[i], rowOffset + i + 1);
         }

         // Images have no cells in the table-of-data form either: anchor each
         // one over the grid at its own column position.
         var images = new List<LayoutBox>();
         CollectImageBoxes(columnBox, images);
         foreach (LayoutBox image in images)
         {
            (int anchorColumn, long columnOffsetEmu) = AnchorX(image.X);
            (byte[] png, byte[]? svg) = AnchorData(image);
            _images.Add(new XlsxImageAnchor(rowOffset,
               anchorColumn, (long)(image.Width * EMU_PER_LAYOUT_UNIT), (long)(image.Height * EMU_PER_LAYOUT_UNIT),
                png, columnOffsetEmu, svg));
         }

         rowSpan = Math.Max(rowSpan, columnCells.Count);
      }

      // Returns the tallest column's row count, and at least 1 so an empty row still advances the
      // body.
      return Math.Max(1, rowSpan);
   }

   // A tall paragraph gets multiple rows (wrapped lines), so the segment's row
   // count is the number of distinct row coordinates, not one per child.
   private int AddFlowSegmentCells(LayoutBox child, int rowOffset)
   {
      var flowCells = new List<LayoutCell>();
      CollectCells(child, flowCells, _footnoteNumbers, _renderDate);
      IReadOnlyList<float> rows = CoordinateGrid.Group(flowCells.Select(cell => cell.Y));
      foreach (var flowCell in flowCells)
      {
         AddCell(flowCell, rowOffset + CoordinateGrid.IndexOf(rows, flowCell.Y) + 1);
      }

      // Anchor images at the row band containing their top edge.
      var images = new List<LayoutBox>();
      CollectImageBoxes(child, images);
      foreach (LayoutBox image in images)
      {
         (int anchorColumn, long columnOffsetEmu) = AnchorX(image.X);
         (byte[] png, byte[]? svg) = AnchorData(image);
         _images.Add(new XlsxImageAnchor(rowOffset + FloorIndex(rows, image.Y), anchorColumn,
                   (long)(image.Width * EMU_PER_LAYOUT_UNIT), (long)(image.Height * EMU_PER_LAYOUT_UNIT),
                png, columnOffsetEmu, svg));
      }

      // Returns at least one row, so a segment with no text still takes a row, for example when it
      // holds only images.
      return Math.Max(1, rows.Count);
   }

   // Header/footer band graphics follow the same anchoring rules as body
   // images: one grid row per distinct header/footer band y-coordinate, so
   // flooring the image's y against those rows gives its grid row directly.
   private void AnchorBandImages(LayoutBox? bandBox, IReadOnlyList<float> bandYCoordinates, int rowOffset)
   {
      if (bandBox is null)
      {
         return;
      }

      var images = new List<LayoutBox>();
      CollectImageBoxes(bandBox, images);
      foreach (LayoutBox image in images)
      {
         (int anchorColumn, long columnOffsetEmu) = AnchorX(image.X);
         (byte[] png, byte[]? svg) = AnchorData(image);
         _images.Add(new XlsxImageAnchor(rowOffset + FloorIndex(bandYCoordinates, image.Y), anchorColumn,
                   (long)(image.Width * EMU_PER_LAYOUT_UNIT), (long)(image.Height * EMU_PER_LAYOUT_UNIT),
                png, columnOffsetEmu, svg));
      }
   }

   // Embedding data for an image or vector box: the raster data for an Image,
   // and for a VectorGraphic a rasterized PNG plus the SVG data itself.
   private static (byte[] Png, byte[]? Svg) AnchorData(LayoutBox box) => box.SourceElement switch
   {
      Image image => (image.Data, null),
      VectorGraphic graphic => (graphic.RasterizePng(box.Width, box.Height), graphic.Data),
      _ => throw new InvalidOperationException(
         "Unexpected anchor element " + box.SourceElement?.GetType().Name + ".")
   };

   // Image and vector boxes anywhere in the subtree.
   private static void CollectImageBoxes(LayoutBox box, List<LayoutBox> result)
   {
      if (box.SourceElement is Image or VectorGraphic)
      {
         result.Add(box);
      }

      foreach (var child in box.Children)
      {
         CollectImageBoxes(child, result);
      }
   }

   // The column whose left edge is at or before x, plus the remaining offset
   // inside that column in EMU.
   private (int Column, long ColumnOffsetEmu) AnchorX(float x)
   {
      int index = FloorIndex(_xCoordinates, x);
      // Guards an empty coordinate list, where FloorIndex still returns 0. In that case the whole
      // x becomes the offset into column 0.
      float boundary = index < _xCoordinates.Count ? _xCoordinates[index] : 0;
      // Clamped so an x left of the first boundary never produces a negative offset.
      float offset = Math.Max(0, x - boundary);
      return (index, (long)(offset * EMU_PER_LAYOUT_UNIT));
   }

   /// <summary>
   /// Returns the index of the last coordinate at or before value, allowing 0.01 for float drift.
   /// When no coordinate qualifies, LastOrDefault yields a default tuple, so the result is 0 rather
   /// than -1. For coordinates [0, 100, 200], a value of 150 gives 1, 199.995 gives 2 and -5 gives
   /// 0.
   /// </summary>
   private static int FloorIndex(IReadOnlyList<float> coordinates, float value) =>
      coordinates.Select((coordinate, i) => (coordinate, i))
                 .Where(x => x.coordinate <= value + 0.01f)
                 .LastOrDefault()
                 .i;

   private void AddCell(LayoutCell layoutCell, int row)
   {
      int startColumn = CoordinateGrid.IndexOf(_xCoordinates, layoutCell.X) + 1;
      var element = layoutCell.SourceElement as TableCell;
      int columnSpan = FindColumnSpan(_xCoordinates, startColumn, layoutCell.X + layoutCell.Width);
      // Takes the larger of the declared table span and the span measured from geometry, so
      // neither can shrink the merge.
      int anchoredColumnSpan = Math.Max(element?.ColumnSpan ?? 1, columnSpan);
      int rowSpan = element?.RowSpan ?? 1;

      // Per-position overrides, only where the border is non-uniform; a
      // full-frame cell or a 1x1 keeps the collapsed shared text style.
      Dictionary<(int Row, int Column), int>? positionStyleIndexes = null;
      int styleIndex;
      if (layoutCell.SourceElement is HorizontalLine horizontalLine)
      {
         styleIndex = _styles.GetHorizontalLineStyleIndex(horizontalLine);
      }
      else if (anchoredColumnSpan > 1 || rowSpan > 1)
      {
         // Each covered position keeps only the border edges that lie on the
         // outside of the merged block.
         if (element?.Style is { Border: { IsUniform: false } border } style)
         {
            // Every position in the rowSpan x anchoredColumnSpan block gets its own entry. Inner
            // positions get zero on the edges that face the rest of the block.
            positionStyleIndexes = new Dictionary<(int, int), int>();
            for (int r = row; r < row + rowSpan; r++)
            {
               for (int c = startColumn; c < startColumn + anchoredColumnSpan; c++)
               {
                  var adjusted = new CellBorder(
                     c == startColumn ? border.Left : 0,
                     r == row ? border.Top : 0,
                     c == startColumn + anchoredColumnSpan - 1 ? border.Right : 0,
                     r == row + rowSpan - 1 ? border.Bottom : 0,
                     border.Color, border.Style);
                  positionStyleIndexes[(r, c)] = _styles.GetStyleIndex(
                     style with { Border = adjusted },
                     TextStyleSource.Of(layoutCell.SourceElement),
                     layoutCell.ParagraphStyle);
               }
            }

            // The top-left position is the merged cell itself, so it takes that position's
            // override.
            styleIndex = positionStyleIndexes[(row, startColumn)];
         }
         else
         {
            styleIndex = _styles.GetStyleIndex(element?.Style,
               TextStyleSource.Of(layoutCell.SourceElement), layoutCell.ParagraphStyle);
         }
      }
      else
      {
         styleIndex = _styles.GetStyleIndex(element?.Style,
            TextStyleSource.Of(layoutCell.SourceElement), layoutCell.ParagraphStyle);
      }

      // A block's real footprint is columnSpan x rowSpan cells.
      _cellsByReference[(row, startColumn)] = new XlsxGridCell(row, startColumn, layoutCell.Value, styleIndex,
         anchoredColumnSpan, rowSpan)
      {
         PositionStyleIndexes = positionStyleIndexes
      };

      if (anchoredColumnSpan == 1)
      {
         // Only single-column cells size their column; the widest one wins.
         _columnWidths[startColumn] = Math.Max(_columnWidths.GetValueOrDefault(startColumn),
            ToExcelColumnWidth(layoutCell.Width)
         );
      }

      // A link cell carries its own URL; otherwise a table cell takes the URL
      // of the first link in its content.
      if (layoutCell.SourceElement is TextLink link)
      {
         _hyperlinks.Add(new XlsxHyperlink(XlsxCellReference.Format(row, startColumn), link.Url));
      }
      else if (element?.Content.Children.OfType<TextLink>().FirstOrDefault() is { } cellLink)
      {
         _hyperlinks.Add(new XlsxHyperlink(XlsxCellReference.Format(row, startColumn), cellLink.Url));
      }
   }

   // Flattens a layout subtree into positioned cells; a paragraph yields one
   // cell per hard line.
   private static void CollectCells(LayoutBox box, List<LayoutCell> cells, IReadOnlyDictionary<IElement, int> numbers,
      DateTimeOffset renderDate)
   {
      // A box carrying a Fragment contributes no cells, and neither does any of its children.
      if (box.Fragment is not null)
      {
         return;
      }

      if (box.SourceElement is Paragraph paragraph)
      {
         // One grid row/cell per hard line; the lines share the paragraph's
         // height without its spacing before and after.
         IReadOnlyList<(string Text, IElement? StyleSource)> lines = SplitIntoHardLines(paragraph, numbers, renderDate);
         ParagraphLayoutOptions options = ParagraphLayoutOptions.From(paragraph.Style);
         // lines.Count is never 0, because SplitIntoHardLines always closes a final line. The Max
         // keeps the height positive when spacing eats the box. With a height of 50, spacing of 5
         // before and 5 after, and 2 lines, each line gets 20 and the lines start at Y+5 and Y+25.
         float lineHeight = Math.Max(1, box.Height - options.SpacingBefore - options.SpacingAfter) / lines.Count;
         for (int i = 0; i < lines.Count; i++)
         {
            cells.Add(new LayoutCell(box.X, box.Y + options.SpacingBefore + i * lineHeight, box.Width, lineHeight,
               lines[i].Text, lines[i].StyleSource, paragraph.Style));
         }

         // A paragraph has no Children; its runs are text, not nested boxes.
         return;
      }

      // The break rule is a border-only box: emit it as a cell as well.
      if (box.Value is not null || box.SourceElement is HorizontalLine)
      {
         cells.Add(new LayoutCell(box.X, box.Y, box.Width, box.Height, box.Value ?? string.Empty,
            box.SourceElement, ParagraphStyle: null));
      }

      foreach (var child in box.Children)
      {
         CollectCells(child, cells, numbers, renderDate);
      }
   }

   // Splits a paragraph into its hard-break lines ("\n" / "\r\n" / a lone "\r"):
   // each top-level run, split at its own embedded newlines, contributes to the
   // current line, a non-inline run starts a new line, and each line keeps the
   // run that styles its grid cell.
   private static IReadOnlyList<(string Text, IElement? StyleSource)> SplitIntoHardLines(Paragraph paragraph,
      IReadOnlyDictionary<IElement, int> numbers, DateTimeOffset renderDate)
   {
      var segments = new List<(string, IElement?)>();
      var text = new StringBuilder();
      IElement? styleSource = null;
      bool segmentFresh = true;

      foreach (var run in paragraph.Children)
      {
         var part = run switch
         {
            Text textRun => (Text: textRun.Content, Inline: textRun.Inline),
            TextLink linkRun => (Text: linkRun.Content, Inline: linkRun.Inline),
            // A footnote renders as a numeral taken from its footnote number.
            Footnote note when numbers.TryGetValue(note, out int number) => (Text: number.ToString(CultureInfo.InvariantCulture), Inline: true),
            DocumentField { Kind: FieldKind.RENDER_DATE } dateField => (Text: FieldResolver.Format(dateField, new FieldContext(1, 1, renderDate)), Inline: dateField.Inline),
            _ => ((string Text, bool Inline)?)null
         };
         if (part is null)
         {
            continue;
         }

         (string content, bool inline) = part.Value;
         // A non-inline run starts a new line, unless the current line is still empty. That avoids
         // emitting a blank line before the run.
         if (!inline && !segmentFresh)
         {
            CloseLine();
         }

         int start = 0;
         for (int i = 0; i < content.Length; i++)
         {
            char c = content[i];
            bool isLf = c == '\n';
            bool isCr = c == '\r';
            if (!(isLf || isCr))
            {
               continue;
            }

            // Emit the slice before this break, then close the hard line - on a
            // lone "\r" too, as TextReader.ReadLine does.
            AppendSlice(content.AsSpan(start, i - start), run);
            CloseLine();
            // When "\r" is followed by "\n", the pair is consumed as a single break, so "\r\n"
            // does not yield an extra empty line.
            if (c == '\r' && i + 1 < content.Length && content[i + 1] == '\n')
            {
               i++;           // "\r\n" is one break
            }

            start = i + 1;
         }

         AppendSlice(content.AsSpan(start), run);
      }

      CloseLine();
      return segments;

      void AppendSlice(ReadOnlySpan<char> slice, IElement sliceRun)
      {
         // Empty slices are skipped, so they neither mark the line as started nor claim its style
         // source.
         if (slice.IsEmpty)
         {
            return;
         }

         text.Append(slice);
         segmentFresh = false;

         // A hyperlink wins the line's style source even mid-line.
         if (sliceRun is TextLink)
         {
            if (styleSource is not TextLink)
            {
               styleSource = sliceRun;
            }
         }
         else if (styleSource is null)
         {
            styleSource = sliceRun;
         }
      }

      void CloseLine()
      {
         // Empty lines are kept: "a\n\nb" yields three lines, the middle one empty with no style
         // source.
         segments.Add((text.ToString(), styleSource));
         text.Clear();
         styleSource = null;
         segmentFresh = true;
      }
   }

   // Excel's column width unit is the width of the digit 0 at the default
   // font size.
   private static readonly float ExcelColumnWidthUnit = FontStore
      .GetBuiltin(fontFamily: null, italic: false, bold: false).MeasureWidth("0", FontDefaults.FONT_SIZE);

   // Number of grid columns covered from startColumn up to endX.
   private static int FindColumnSpan(IReadOnlyList<float> xCoordinates, int startColumn, float endX)
   {
      int endIndex = startColumn - 1;
      // Extends the span while the next column's left edge lies strictly inside the cell, with
      // 0.01 of slack so a cell ending exactly on a boundary does not spill over. For xs [0, 100,
      // 200], startColumn 1 and endX 200, the loop stops at index 1 and the span is 2.
      while (endIndex + 1 < xCoordinates.Count && xCoordinates[endIndex + 1] < endX - 0.01f)
      {
         endIndex++;
      }

      // This is always at least 1, because the loop only moves endIndex forward from startColumn -
      // 1.
      return endIndex - (startColumn - 1) + 1;
   }

   private static float ToExcelColumnWidth(float points) =>
      Math.Clamp(points / ExcelColumnWidthUnit, 1f, 255f);
}

/*
 * Renders a laid-out document tree into XLSX workbook bytes, with one worksheet per section, or a
 * single sheet when the root has no sections. Render first builds every grid, and all of them feed
 * one shared style registry. It then opens an Open XML package on a memory stream. It adds the
 * workbook, metadata, worksheet and stylesheet parts, then fills each sheet with its hyperlink
 * relationships and, for grids with images, a drawing part. The root parts are saved before the
 * package is disposed and the stream is copied out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Ellerel.Abstractions;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Xlsx;

internal sealed class XlsxDocumentRenderer : IDocumentRenderer<LayoutBox, byte[]>
{
    private readonly DocumentMetadata? m_metadata;

    public XlsxDocumentRenderer(DocumentMetadata? metadata = null)
    {
        m_metadata = metadata;
    }

    /// <summary>
    /// Children whose source element is not an IElement are dropped, so footnote grouping sees only
    /// these.
    /// </summary>
    private static IReadOnlyList<IElement> TopLevelElements(LayoutBox root) =>
        root.Children.Select(child => child.SourceElement).OfType<IElement>().ToArray();

    public byte[] Render(LayoutBox document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var renderDate = FieldResolver.ResolveRenderDate(m_metadata);
        // A single registry is shared by every grid, so the one stylesheet written later covers
        // the style indexes of all worksheets. All grids are built before that stylesheet is
        // written.
        var styles = new XlsxStyleRegistry();
        // Flat branch keeps the root single; sectioned branch yields per-section trees.
        IReadOnlyList<LayoutBox> sections = document.Sections == null
            ? new[] { document }
            : document.Sections.Select(s => s.Root).ToArray();
        // The footnote groups are indexed by the same position as sections, and the grid build
        // below reads them as notesPerSection[i].
        var notesPerSection = FootnoteCollector.ByGroup(
            sections.Select(TopLevelElements).ToArray());
        // Each layout subtree is built into its own grid in order, paired with its
        // page settings, and materialised before the worksheets so the workbook
        // can declare one sheet per grid up front.
        var built = sections
            .Select((root, i) => (Grid: XlsxGridBuilder.Build(root, renderDate, styles, notesPerSection[i]), root.Pages))
            .ToArray();
        using var stream = new MemoryStream();
        using (var spreadsheet = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = spreadsheet.AddNewPart<WorkbookPart>(
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml", "rId1");
            OpenXmlMetadataWriter.Apply(spreadsheet, "rId2", m_metadata);

            var worksheetParts = new List<WorksheetPart>();
            // Relationship IDs are scoped to their owning part, so the workbook's rId1 does not
            // clash with the package's rId1. With three grids, the worksheets take rId1 to rId3
            // and the styles part takes rId4.
            for (int i = 0; i < built.Length; i++)
                worksheetParts.Add(workbookPart.AddNewPart<WorksheetPart>($"rId{i + 1}"));

            var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>($"rId{built.Length + 1}");
            stylesPart.Stylesheet = XlsxStylesheetWriter.Write(styles);

            var sheets = new Sheets();
            for (int i = 0; i < built.Length; i++)
            {
                var (grid, printPages) = built[i];
                var worksheetPart = worksheetParts[i];
                worksheetPart.Worksheet = XlsxWorksheetBuilder.Build(grid, printPages);

                // Worksheet hyperlinks are external relationships on their part.
                for (int h = 0; h < grid.Hyperlinks.Count; h++)
                    worksheetPart.AddHyperlinkRelationship(
                        new Uri(grid.Hyperlinks[h].Url, UriKind.RelativeOrAbsolute), true, $"rId{h + 1}");

                // A grid with images carries a drawing part on its worksheet.
                string? drawingRelId = XlsxWorksheetBuilder.DrawingRelId(grid);
                if (drawingRelId != null)
                {
                    var drawingsPart = worksheetPart.AddNewPart<DrawingsPart>(drawingRelId);
                    var drawing = new WorksheetDrawing();
                    // SVG IDs start after all raster IDs. With three images, the rasters use rId1
                    // to rId3 and the first SVG uses rId4.
                    int nextRelId = grid.Images.Count + 1;
                    for (int n = 0; n < grid.Images.Count; n++)
                    {
                        var image = grid.Images[n];
                        string rasterRelId = $"rId{n + 1}";
                        // Any data that ImageParser does not report as PNG is stored as a JPEG
                        // part.
                        var part = drawingsPart.AddImagePart(
                            ImageParser.GetFormat(image.Data) == EmbeddedImageFormat.PNG
                                ? ImagePartType.Png : ImagePartType.Jpeg, rasterRelId);
                        using (var ms = new MemoryStream(image.Data))
                            part.FeedData(ms);

                        string? svgRelId = null;
                        if (image.SvgData != null)
                        {
                            svgRelId = $"rId{nextRelId++}";
                            var svgPart = drawingsPart.AddImagePart(ImagePartType.Svg, svgRelId);
                            using var svgStream = new MemoryStream(image.SvgData);
                            svgPart.FeedData(svgStream);
                        }
                        // The anchor gets the raster ID, a 1-based image number and, when present,
                        // the SVG ID.
                        drawing.Append(XlsxImageBuilder.BuildAnchor(image, rasterRelId, n + 1, svgRelId));
                    }
                    drawingsPart.WorksheetDrawing = drawing;
                    drawingsPart.WorksheetDrawing.Save();
                }

                // Sheets are named Sheet1, Sheet2 and so on, and each is linked through its
                // worksheet part's relationship ID.
                sheets.Append(new Sheet
                {
                    Name = $"Sheet{i + 1}",
                    SheetId = (uint)(i + 1),
                    Id = workbookPart.GetIdOfPart(worksheetPart)
                });
            }

            workbookPart.Workbook = new Workbook(sheets);
            workbookPart.Workbook.Save();
            foreach (var worksheetPart in worksheetParts)
                worksheetPart.Worksheet.Save();
            stylesPart.Stylesheet.Save();
        }

        // The stream is read only after the using block has disposed the package, which completes
        // its contents in the stream.
        return stream.ToArray();
    }
}

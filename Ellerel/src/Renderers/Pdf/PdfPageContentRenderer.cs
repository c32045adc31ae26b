/*
 * Builds the PDF content stream for one page from positioned layout boxes and returns it as a
 * string. CreatePageContent paints in a fixed order: page background, watermark, header, body,
 * notes, then footer, so later items draw over earlier ones. It turns each box's top-down layout
 * position into PDF's bottom-up y, which is the box's bottom edge, and passes it to RenderCell.
 * RenderCell picks one drawing path per box from its source element: rule, image, vector graphic,
 * text fragment, paragraph background, or a general cell box with fill, borders and one line of
 * text. Image, form and opacity resource names come from dictionaries given at construction.
 */
using Ellerel.Core;
using Ellerel.Fonts;
using Ellerel.Layout;
using Ellerel.Renderers.Shared;
namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Renders layout cells to PDF page content streams.
/// </summary>
internal sealed class PdfPageContentRenderer
{
    /// <summary>
    /// Passed to TextMetrics as the default size for both the effective font size and the baseline
    /// rise when a style is resolved.
    /// </summary>
    private const float DEFAULT_FONT_SIZE = 10f;
    /// <summary>
    /// Inset on each side of table-cell text when the cell style has no Padding; boxes that are not
    /// table cells get zero.
    /// </summary>
    private const float DEFAULT_TEXT_PADDING = 4f;
    private readonly RuntimeFontResolver fontResolver;
    /// <summary>
    /// Handed unchanged to every new content builder.
    /// </summary>
    private readonly IReadOnlyDictionary<byte, string> extGStateNames;
    /// <summary>
    /// Looked up by the box itself; an Image box missing here is not drawn as an image and falls
    /// through to the later checks in RenderCell.
    /// </summary>
    private readonly IReadOnlyDictionary<LayoutBox, string>? imageResourceNames;
    private readonly PdfWatermarkContext? watermarkContext;
    private readonly PdfPageBackgroundContext? pageBackgroundContext;
    /// <summary>
    /// Checked before imageResourceNames for vector graphics, so a graphic listed in both maps is
    /// drawn as a form.
    /// </summary>
    private readonly IReadOnlyDictionary<LayoutBox, string>? formResourceNames;

    /// <summary>
    /// Initializes a new instance of the <see cref="PdfPageContentRenderer"/> class.
    /// </summary>
    /// <param name="fontResolver">Font resolver for mapping LayoutBox to PDF font.</param>
    /// <param name="extGStateNames">GState dictionary names for opacity resources.</param>
    /// <param name="imageResourceNames">PDF XObject resource names keyed by image layout box.</param>
    public PdfPageContentRenderer(
        RuntimeFontResolver fontResolver,
        IReadOnlyDictionary<byte, string> extGStateNames,
        IReadOnlyDictionary<LayoutBox, string>? imageResourceNames,
        PdfWatermarkContext? watermarkContext = null,
        PdfPageBackgroundContext? backgroundContext = null,
        IReadOnlyDictionary<LayoutBox, string>? formResourceNames = null)
    {
        this.fontResolver = fontResolver;
        this.extGStateNames = extGStateNames;
        this.imageResourceNames = imageResourceNames;
        this.watermarkContext = watermarkContext;
        this.pageBackgroundContext = backgroundContext;
        this.formResourceNames = formResourceNames;
    }

    /// <summary>
    /// Creates PDF content stream for a page from layout cells.
    /// </summary>
    /// <param name="cells">Layout cells to render on this page.</param>
    /// <param name="pageHeight">Page height in document direction (for coordinate transformation).</param>
    /// <param name="margin">Page margin (for coordinate offset).</param>
    /// <param name="pageYOffset">Y offset of content area on the page (for coordinate transformation).</param>
    /// <param name="headerCells">Optional header cells rendered at top of page.</param>
    /// <param name="footerCells">Optional footer cells rendered at bottom of page.</param>
    /// <param name="headerHeight">Header height offset used for body cell coordinate transformation.</param>
    /// <param name="footerHeight">Footer height offset used for note and footer cell coordinate transformation.</param>
    /// <param name="noteCells">Optional note cells rendered above the footer.</param>
    /// <param name="noteAreaHeight">Height reserved for note cells between body and footer.</param>
    /// <returns>Content stream text.</returns>
    public string CreatePageContent(IReadOnlyList<LayoutBox> cells, float pageHeight, Thickness margin, float pageYOffset, IReadOnlyList<LayoutBox>? headerCells = null, IReadOnlyList<LayoutBox>? footerCells = null, float headerHeight = 0f, float footerHeight = 0f, IReadOnlyList<LayoutBox>? noteCells = null, float noteAreaHeight = 0f)
    {
        // A new builder on each call keeps each page's stream separate.
        PdfContentStreamBuilder content = new(extGStateNames);

        // Drawn first so every later item paints over the background.
        if (pageBackgroundContext is not null)
        {
            PdfPageBackgroundRenderer.Render(content, pageBackgroundContext);
        }

        if (watermarkContext is not null)
        {
            PdfWatermarkRenderer.Render(content, watermarkContext, fontResolver);
        }

        if (headerCells is not null)
        {
            foreach (LayoutBox cell in headerCells)
            {
                float x = margin.Left + cell.X;
                // Header boxes are placed from the top margin down. For example, page height 842,
                // top margin 36, cell Y 0 and height 20 give 786, the box's bottom edge.
                float pdfY = pageHeight - margin.Top - cell.Y - cell.Height;
                RenderCell(content, cell, x, pdfY);
            }
        }

        foreach (LayoutBox cell in cells)
        {
            float x = margin.Left + cell.X;
            // Subtracting pageYOffset turns a document-wide Y into a page-local one, and
            // headerHeight moves the body below the header. For example, 842 - 36 - 30 - (1000 -
            // 900) - 14 = 662.
            float pdfY = pageHeight - margin.Top - headerHeight - (cell.Y - pageYOffset) - cell.Height;

            RenderCell(content, cell, x, pdfY);
        }

        if (noteCells is not null)
        {
            foreach (LayoutBox cell in noteCells)
            {
                float x = margin.Left + cell.X;
                // The top of the note area is margin.Bottom + footerHeight + noteAreaHeight, and
                // note Y is measured down from there. For example, 36 + 20 + 40 = 96; a box at Y 0
                // with height 12 gets 84.
                float pdfY = margin.Bottom + footerHeight + noteAreaHeight - cell.Y - cell.Height;
                RenderCell(content, cell, x, pdfY);
            }
        }

        if (footerCells is not null)
        {
            foreach (LayoutBox cell in footerCells)
            {
                float x = margin.Left + cell.X;
                // Footer boxes are measured down from the footer's top edge at margin.Bottom +
                // footerHeight.
                float pdfY = margin.Bottom + footerHeight - cell.Y - cell.Height;
                RenderCell(content, cell, x, pdfY);
            }
        }


        return content.ToString();
    }

    /// <summary>
    /// Renders a single layout cell.
    /// </summary>
    private void RenderCell(PdfContentStreamBuilder content, LayoutBox cell, float x, float pdfY)
    {
        // A solid rule fills the whole box. Other styles stroke along the box's vertical center,
        // using the box height as the line width: pdfY 100 and height 2 give a stroke at y 101.
        if (cell.SourceElement is HorizontalLine line)
        {
            if (line.Style is LineStyle.SOLID)
            {
                content.FillRectangle(line.Color ?? Colors.Black, x, pdfY, cell.Width, cell.Height);
            }
            else
            {
                float strokeY = pdfY + cell.Height / 2f;
                content.StrokeLine(line.Color ?? Colors.Black, cell.Height, x, strokeY, x + cell.Width, strokeY, line.Style);
            }
            return;
        }

        if (imageResourceNames is not null && cell.SourceElement is Image
            && imageResourceNames.TryGetValue(cell, out string? imageName))
        {
            content.DrawImage(imageName, x, pdfY, cell.Width, cell.Height);
            return;
        }

        // A vector graphic always returns here. If it appears in neither map, nothing is drawn for
        // it.
        if (cell.SourceElement is VectorGraphic graphic)
        {
            if (formResourceNames is not null && formResourceNames.TryGetValue(cell, out string? formName))
            {
                // The scale is box size over intrinsic size: a 200 pt wide box for a graphic with
                // intrinsic width 100 gives an x scale of 2.
                content.DrawForm(formName, x, pdfY, cell.Width / graphic.IntrinsicWidth, cell.Height / graphic.IntrinsicHeight);
                return;
            }

            if (imageResourceNames is not null && imageResourceNames.TryGetValue(cell, out string? vectorImageName))
            {
                content.DrawImage(vectorImageName, x, pdfY, cell.Width, cell.Height);
            }
            return;
        }

        // Checked before the paragraph background, so a box with a fragment is always drawn as
        // text.
        if (cell.Fragment is not null)
        {
            RenderTextFragment(content, cell, x, pdfY);
            return;
        }

        if (PdfResourceCollector.IsParagraphBackground(cell))
        {
            RenderParagraphBackground(content, cell, x, pdfY);
            return;
        }

        RenderCellBox(content, cell, x, pdfY);
    }

    /// <summary>
    /// Renders a paragraph's background fill, inset by IndentLeft/IndentRight horizontally
    /// and SpacingBefore/SpacingAfter vertically.
    /// </summary>
    private static void RenderParagraphBackground(PdfContentStreamBuilder content, LayoutBox cell, float x, float pdfY)
    {
        // The cast throws if the source is not a Paragraph, so it depends on IsParagraphBackground
        // having matched.
        Paragraph paragraph = (Paragraph)cell.SourceElement!;
        if (paragraph.Style?.BackgroundColor is not Color fill)
        {
            return;
        }

        ParagraphLayoutOptions options = ParagraphLayoutOptions.From(paragraph.Style);
        // Clamped so large indents give an empty fill instead of a negative size. Width 100 with
        // indents of 60 and 50 gives 0.
        float innerWidth = Math.Max(0f, cell.Width - options.IndentLeft - options.IndentRight);
        float innerHeight = Math.Max(0f, cell.Height - options.SpacingBefore - options.SpacingAfter);

        // The fill is raised by SpacingAfter because PDF y grows upward, which puts the spacing
        // after the paragraph at the bottom of the box.
        content.FillRectangle(
            fill,
            x + options.IndentLeft,
            pdfY + options.SpacingAfter,
            innerWidth,
            innerHeight);
    }

    /// <summary>
    /// Renders cell background, borders and text.
    /// </summary>
    private void RenderCellBox(PdfContentStreamBuilder content, LayoutBox cell, float x, float pdfY)
    {
        float width = cell.Width;
        float height = cell.Height;
        // Non-table boxes have no style, so they get no fill or border and only their text is
        // drawn.
        CellStyle? style = (cell.SourceElement as TableCell)?.Style;
        CellBorder? border = style?.Border;
        Color? backgroundColor = style?.BackgroundColor;

        if (backgroundColor.HasValue)
        {
            Color fillColor = backgroundColor.Value;
            content.FillRectangle(fillColor, x, pdfY, width, height);
        }

        if (border is not null)
        {
            RenderCellBorder(content, border, x, pdfY, width, height);
        }

        RenderCellText(content, cell, x, pdfY);
    }

    /// <summary>
    /// Renders cell border lines.
    /// </summary>
    private static void RenderCellBorder(PdfContentStreamBuilder content, CellBorder border, float x, float pdfY, float width, float height)
    {
        Color borderColor = border.Color ?? Colors.Black;
        LineStyle lineStyle = border.Style;

        // A uniform border is drawn as one rectangle using the Left width; a width of zero or less
        // draws nothing.
        if (border.IsUniform)
        {
            if (border.Left > 0f)
            {
                content.StrokeRectangle(borderColor, border.Left, x, pdfY, width, height, lineStyle);
            }

            return;
        }

        // Each side is stroked on its own, and any side whose width is not positive is skipped.
        if (border.Left > 0f)
        {
            content.StrokeLine(borderColor, border.Left, x, pdfY, x, pdfY + height, lineStyle);
        }

        if (border.Top > 0f)
        {
            content.StrokeLine(borderColor, border.Top, x, pdfY + height, x + width, pdfY + height, lineStyle);
        }

        if (border.Right > 0f)
        {
            content.StrokeLine(borderColor, border.Right, x + width, pdfY, x + width, pdfY + height, lineStyle);
        }

        if (border.Bottom > 0f)
        {
            content.StrokeLine(borderColor, border.Bottom, x, pdfY, x + width, pdfY, lineStyle);
        }
    }

    /// <summary>
    /// Renders cell text content.
    /// Cell text is inset by padding (per-cell CellStyle.Padding, or 4 pt for table cells);
    /// the vertical position follows the cell's vertical alignment.
    /// </summary>
    private void RenderCellText(PdfContentStreamBuilder content, LayoutBox cell, float x, float pdfY)
    {
        float width = cell.Width;
        float height = cell.Height;
        TableCell? tableCell = cell.SourceElement as TableCell;
        CellStyle? style = tableCell?.Style;
        Thickness? padding = style?.Padding;
        bool hasChildText = false;

        // When any child carries a text fragment, the children draw the text, and the cell's own
        // Value is not drawn.
        foreach (LayoutBox child in cell.Children)
        {
            if (child.Fragment is not null)
            {
                hasChildText = true;
                break;
            }
        }

        if (hasChildText || cell.Value is null || cell.Value.Length == 0)
        {
            return;
        }

        TextStyle? textStyle = TextStyleSource.Of(cell.SourceElement);
        float fontSize = TextMetrics.EffectiveFontSize(textStyle, DEFAULT_FONT_SIZE);
        LoadedFont fontResource = ResolveFont(textStyle);
        float textPadding = tableCell is not null ? DEFAULT_TEXT_PADDING : 0f;

        // A per-side Padding value replaces the default inset entirely.
        float left = padding?.Left ?? textPadding;
        float right = padding?.Right ?? textPadding;
        float top = padding?.Top ?? textPadding;
        float bottom = padding?.Bottom ?? textPadding;

        TextAlignment? hAlign = style?.HorizontalAlignment;
        VerticalAlignment? vAlign = style?.VerticalAlignment;

        // The line is shaped once only to measure its width for alignment and decorations;
        // ShowText is given the raw string.
        ShapedRun run = GlyphShaper.ShapeLine(fontResource.Face, cell.Value.AsSpan(), TextDirection.AUTO);
        float textWidth = run.WidthAt(fontSize);
        if (textStyle?.LetterSpacing is { } cellTracking && cellTracking != 0f)
        {
            // Tracking adds per glyph: 0.5 pt across 10 glyphs widens the measure by 5 pt.
            textWidth += cellTracking * run.Glyphs.Length;
        }
        float innerWidth = width - left - right;

        float textX;
        switch (hAlign)
        {
            // Centering is clamped, so text wider than the inner area starts at the left inset.
            // Right alignment is not clamped and can run left past the padding.
            case TextAlignment.CENTER: textX = x + left + Math.Max(0f, (innerWidth - textWidth) / 2f); break;
            case TextAlignment.RIGHT: textX = x + width - right - textWidth; break;
            case TextAlignment.LEFT:
            default: textX = x + left; break;
        }

        float textY;
        switch (vAlign)
        {
            // The baseline sits one font size below the top inset. For example, pdfY 100, height
            // 30, top 4 and size 10 give 116.
            case VerticalAlignment.TOP: textY = pdfY + height - top - fontSize; break;
            case VerticalAlignment.MIDDLE: textY = pdfY + (height - fontSize) / 2f; break;
            case VerticalAlignment.BOTTOM: textY = pdfY + bottom; break;
            // With no alignment set, the larger of the top inset and the centered offset is used.
            // Height 30 and size 10 give max(4, 10) = 10 above pdfY.
            default: textY = pdfY + Math.Max(top, (height - fontSize) / 2f); break;
        }

        // The baseline rise is added after alignment, so it shifts text in every alignment case.
        textY += TextMetrics.BaselineRise(textStyle, DEFAULT_FONT_SIZE);

        content.ShowText(fontResource, fontSize, textStyle?.Color, textX, textY, cell.Value, 0f, textStyle?.LetterSpacing ?? 0f, false);

        // Decorations use the measured width, including tracking, not the cell width.
        if (textStyle?.Underline == true)
        {
            content.Underline(textX, textY, textWidth);
        }
        if (textStyle?.Strikethrough == true)
        {
            content.Strikethrough(textX, textY, textWidth, fontSize);
        }
    }

    /// <summary>
    /// Renders local body text fragment inside wrapped text box cell.
    /// </summary>
    private void RenderTextFragment(PdfContentStreamBuilder content, LayoutBox cell, float x, float pdfY)
    {
        // An empty fragment draws nothing, not even its underline.
        if (cell.Value is null || cell.Value.Length == 0)
        {
            return;
        }

        TextStyle? textStyle = TextStyleSource.Of(cell.SourceElement);
        float fontSize = TextMetrics.EffectiveFontSize(textStyle, DEFAULT_FONT_SIZE);
        LoadedFont fontResource = ResolveFont(textStyle);
        // The baseline is placed one sixth of the box height above its bottom edge: a 12 pt high
        // box puts it 2 pt up, plus any baseline rise.
        float textY = pdfY + (cell.Height / 6f) + TextMetrics.BaselineRise(textStyle, DEFAULT_FONT_SIZE);

        // Per-space justification, right-to-left flag and line direction all come from the
        // fragment that layout produced.
        content.ShowText(fontResource, fontSize, textStyle?.Color, x, textY, cell.Value, cell.Fragment!.JustifyExtraPerSpace, textStyle?.LetterSpacing ?? 0f, cell.Fragment.RightToLeft, cell.Fragment.LineDirection);

        if (textStyle?.Underline == true)
        {
            // Fragment decorations span the full box width instead of a measured text width.
            content.Underline(x, textY, cell.Width);
        }
        if (textStyle?.Strikethrough == true)
        {
            content.Strikethrough(x, textY, cell.Width, fontSize);
        }
    }

    /// <summary>
    /// A missing style resolves with no family, normal weight and no italic.
    /// </summary>
    private LoadedFont ResolveFont(TextStyle? textStyle) => fontResolver.ResolveFont(
        textStyle?.FontFamily,
        textStyle?.FontWeight ?? FontWeight.NORMAL,
        textStyle?.Italic == true);
}

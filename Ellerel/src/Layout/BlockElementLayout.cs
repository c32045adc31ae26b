/*
 * Turns paragraphs, lists, rows, images and vector graphics into positioned LayoutBox trees. The
 * text-bearing blocks share one pattern: read spacing from ParagraphLayoutOptions, let
 * TextFlowComposer.Flow append line boxes at y plus spacing-before, then set the box height to
 * spacing-before plus the returned flow height plus spacing-after. Lists stack items downward and
 * recurse for nested lists; rows place items side by side and take the tallest item's height.
 * Images and vector graphics both size through MeasureIntrinsic and then shift x by their
 * alignment within the content width.
 */
using Ellerel.Core;
using Ellerel.Fonts;

namespace Ellerel.Layout;

/// <summary>
/// Builds layout boxes for paragraphs, lists, rows, images and vector graphics.
/// Paragraph text is flowed into lines by TextFlowComposer, so the produced
/// boxes carry explicit line positions and widths.
/// </summary>
internal static class BlockElementLayout
{
    public static LayoutBox LayoutParagraph(
        Paragraph paragraph, float y, float contentWidth, TextMeasurer measurer,
        FieldFormatter? fields = null, Hyphenator? hyphenator = null,
        FootnoteContext? footnotes = null)
    {
        var options = ParagraphLayoutOptions.From(paragraph.Style);
        var box = new LayoutBox(0, y, contentWidth, 0, paragraph);

        // Flow adds the line boxes to box.Children and returns only the height of the text, so the
        // box is created with height 0 and sized afterwards.
        var flowHeight = TextFlowComposer.Flow(
            box.Children,
            paragraph.Children,
            x: 0,
            y: y + options.SpacingBefore,
            contentWidth,
            measurer,
            TextAlignment.LEFT,
            fields,
            paragraph.Style,
            hyphenator,
            footnotes);

        // For example, 6 before, a flow height of 30 and 4 after give a box height of 40.
        box.Height = options.SpacingBefore + flowHeight + options.SpacingAfter;
        return box;
    }

    /// <summary>
    /// Lays out a bulleted or numbered list: each item gets a marker cell
    /// (text from ListPrefixFormatter) left of its indented content; nested
    /// lists follow below their item, indented once more.
    /// </summary>
    public static LayoutBox LayoutList(
        DocList list, float y, float contentWidth, TextMeasurer measurer,
        Hyphenator? hyphenator = null, FootnoteContext? footnotes = null,
        FieldFormatter? fields = null)
    {
        return LayoutListAt(
            list, x: 0, y, contentWidth, measurer, hyphenator, footnotes, fields);
    }

    /// <summary>
    /// The x coordinate is absolute, so each nesting level moves its content right by its own
    /// indent. For example, available width 300 and indent 20 give a 280-wide content column at x +
    /// 20, and a nested list with the same indent gets 260 at x + 40. The content width is clamped
    /// to at least 1 so that a very narrow column never becomes zero or negative.
    /// </summary>
    private static LayoutBox LayoutListAt(
        DocList list, float x, float y, float availableWidth, TextMeasurer measurer,
        Hyphenator? hyphenator, FootnoteContext? footnotes, FieldFormatter? fields)
    {
        var indent = list.IndentWidth ?? ListPrefixFormatter.DEFAULT_INDENT_WIDTH;
        var contentColWidth = MathF.Max(1f, availableWidth - indent);

        var box = new LayoutBox(x, y, availableWidth, 0, list);
        var currentY = y;

        for (var i = 0; i < list.Items.Count; i++)
        {
            var item = list.Items[i];
            // The marker text depends on the item's index, so items must be laid out in list
            // order.
            var marker = ListPrefixFormatter.Format(list, i);

            var itemBox = new LayoutBox(x, currentY, availableWidth, 0, item);
            var options = ParagraphLayoutOptions.From(item.Content.Style);

            // Marker Spalte
            var prefixBox = new LayoutBox(
                x, currentY + options.SpacingBefore, indent, 12,
                new ListItemPrefix(), marker);
            // The marker cell has a fixed height of 12 and is moved down by the item's
            // spacing-before, so its top lines up with the first text line.
            itemBox.Children.Add(prefixBox);

            // Content column
            var itemContentBox = new LayoutBox(x + indent, currentY, contentColWidth, 0, item.Content);
            var flowHeight = TextFlowComposer.Flow(
                itemContentBox.Children,
                item.Content.Children,
                x: x + indent,
                y: currentY + options.SpacingBefore,
                contentColWidth,
                measurer,
                TextAlignment.LEFT,
                fields,
                item.Content.Style,
                hyphenator,
                footnotes);

            itemContentBox.Height = options.SpacingBefore + flowHeight + options.SpacingAfter;
            itemBox.Children.Add(itemContentBox);

            // Ensure the marker (12pt high) fits alongside the first line.
            var itemHeight = MathF.Max(12f, itemContentBox.Height);
            // A nested list starts below the item's content, or below the 12-point marker minimum
            // if that is taller. Its height is added to the item's height, so the next sibling is
            // placed below the whole nested list.
            if (item.Children is { } nested)
            {
                var nestedBox = LayoutListAt(
                    nested,
                    x + indent,
                    currentY + itemHeight,
                    contentColWidth,
                    measurer,
                    hyphenator,
                    footnotes,
                    fields);
                itemBox.Children.Add(nestedBox);
                itemHeight += nestedBox.Height;
            }

            itemBox.Height = itemHeight;
            box.Children.Add(itemBox);
            currentY += itemHeight;
        }

        // The list height is the sum of its item heights, which is 0 for a list with no items.
        box.Height = currentY - y;
        return box;
    }

    public static LayoutBox LayoutRow(
        DocRow row, float y, float contentWidth, TextMeasurer measurer,
        Hyphenator? hyphenator = null, FootnoteContext? footnotes = null,
        FieldFormatter? fields = null)
    {
        // Each item passes a (fixed, value) pair to the width distribution in order, so widths[i]
        // belongs to row.Items[i].
        var widths = ProportionalWidths.Distribute(
            [.. row.Items.Select(item => (item.Sizing == DocRowItemSizing.FIXED, item.Value))],
            contentWidth);

        var box = new LayoutBox(0, y, contentWidth, 0, row);
        var x = 0f;
        var rowHeight = 0f;

        for (var i = 0; i < row.Items.Count; i++)
        {
            var item = row.Items[i];
            var itemWidth = widths[i];
            var itemBox = new LayoutBox(x, y, itemWidth, 0, item);
            var options = ParagraphLayoutOptions.From(item.Content.Style);
            var contentBox = new LayoutBox(x, y, itemWidth, 0, item.Content);

            var flowHeight = TextFlowComposer.Flow(
                contentBox.Children,
                item.Content.Children,
                x,
                y: y + options.SpacingBefore,
                itemWidth,
                measurer,
                TextAlignment.LEFT,
                fields,
                item.Content.Style,
                hyphenator,
                footnotes);

            contentBox.Height = options.SpacingBefore + flowHeight + options.SpacingAfter;
            itemBox.Children.Add(contentBox);

            var itemHeight = MathF.Max(12f, contentBox.Height);
            itemBox.Height = itemHeight;
            rowHeight = MathF.Max(rowHeight, itemHeight);

            box.Children.Add(itemBox);
            // Items are placed edge to edge from x = 0, with no gap between them.
            x += itemWidth;
        }

        // The row is as tall as its tallest item and at least 12 points tall, even when it has no
        // items.
        box.Height = MathF.Max(12f, rowHeight);
        return box;
    }

    public static LayoutBox LayoutImage(Image image, float y, float contentWidth)
    {
        var (width, height) = MeasureImage(image, contentWidth);
        // MeasureIntrinsic never returns a width larger than the available width, so with a
        // non-negative content width these offsets are never negative.
        var x = image.Alignment switch
        {
            TextAlignment.CENTER => (contentWidth - width) / 2f,
            TextAlignment.RIGHT => contentWidth - width,
            _ => 0f
        };

        return new LayoutBox(x, y, width, height, image);
    }

    public static (float Width, float Height) MeasureImage(Image image, float availableWidth)
    {
        // The intrinsic size is read from the encoded image bytes, not from the explicit width or
        // height.
        var (intrinsicWidth, intrinsicHeight) = ImageParser.GetDimensions(image.Data);
        return MeasureIntrinsic(
            intrinsicWidth, intrinsicHeight, image.Fit, image.Width, image.Height, availableWidth);
    }

    public static LayoutBox LayoutVectorGraphic(VectorGraphic graphic, float y, float contentWidth)
    {
        var (width, height) = MeasureVectorGraphic(graphic, contentWidth);
        var x = graphic.Alignment switch
        {
            TextAlignment.CENTER => (contentWidth - width) / 2f,
            TextAlignment.RIGHT => contentWidth - width,
            _ => 0f
        };

        return new LayoutBox(x, y, width, height, graphic);
    }

    public static (float Width, float Height) MeasureVectorGraphic(VectorGraphic graphic, float availableWidth) =>
        MeasureIntrinsic(
            graphic.IntrinsicWidth, graphic.IntrinsicHeight, graphic.Fit,
            graphic.Width, graphic.Height, availableWidth);

    private static (float Width, float Height) MeasureIntrinsic(
        float intrinsicW, float intrinsicH, ImageFit fit,
        float? width, float? height, float availableWidth)
    {
        // An explicit width and/or height is the target frame; the intrinsic
        // aspect ratio is kept and the result never exceeds the content width.
        if (width.HasValue || height.HasValue)
        {
            // When an intrinsic dimension is zero there is no aspect ratio to keep, so the result
            // is a square. Its side is the explicit width, or the height if no width is set,
            // capped at the available width.
            if (intrinsicW == 0 || intrinsicH == 0)
            {
                var size = MathF.Min(width ?? height!.Value, availableWidth);
                return (size, size);
            }

            // The aspect ratio is height over width. For example, intrinsic 400×200 gives 0.5.
            // With both width 300 and height 100 set, the width is min(300, 100 / 0.5) = 200 and
            // the result is (200, 100), so the frame is fitted without distortion.
            var aspect = intrinsicH / intrinsicW;
            var targetWidth = width.HasValue && height.HasValue
                ? MathF.Min(width.Value, height.Value / aspect)
                : width ?? height!.Value / aspect;

            // The width is capped first and the height is derived from it, so capping keeps the
            // aspect ratio.
            var fittedWidth = MathF.Min(targetWidth, availableWidth);
            return (fittedWidth, fittedWidth * aspect);
        }

        // When the intrinsic width is zero, this branch returns a square that is as wide as the
        // available width.
        if (fit == ImageFit.WIDTH || intrinsicW == 0)
        {
            // Target is the full content width, height follows the aspect ratio.
            var naturalHeight = intrinsicW > 0
                ? availableWidth * (intrinsicH / intrinsicW)
                : availableWidth;
            // For example, an intrinsic size of 600×300 in 500 of available width gives (500,
            // 250).
            return (availableWidth, naturalHeight);
        }

        // Target is the original pixel size; never grow past the content width.
        var drawnWidth = MathF.Min(intrinsicW, availableWidth);
        var scale = intrinsicW > 0 ? drawnWidth / intrinsicW : 1f;
        return (drawnWidth, intrinsicH * scale);
    }
}

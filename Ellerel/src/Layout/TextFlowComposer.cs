using Ellerel.Core;
using Ellerel.Fonts;

namespace Ellerel.Layout;

/// <summary>Composes a paragraph's inline children into positioned line-fragment boxes within a column width. Image and vector-graphic
/// block elements inside the paragraph are placed on their own, between the wrapped runs of inline text around them.</summary>
internal static class TextFlowComposer {
    /// <summary>
    /// Exactly one of the two members is set: Runs for a group of consecutive inline elements,
    /// Block for a single image or vector graphic.
    /// </summary>
    internal readonly record struct FlowSegment(IReadOnlyList<IElement>? Runs, IElement? Block);

    /// <summary>Groups <paramref name="children"/> into runs of consecutive inline elements, with each block element (an image or
    /// vector graphic) on its own. This is the same segmentation <see cref="Flow"/> performs, so any other code that walks a paragraph
    /// per element stays in step with where the text flow actually broke.</summary>
    internal static IEnumerable<FlowSegment> SegmentChildren(IReadOnlyList<IElement> children) {
        var group = new List<IElement>();

        foreach (var child in children) {
            if (child is Image or VectorGraphic) {
                if (group.Count > 0) {
                    yield return new(group, null);
                    // A fresh list is started instead of clearing the old one, because the yielded
                    // segment still holds the previous list as its runs.
                    group = new();
                }
                yield return new(null, child);
            } else {
                group.Add(child);
            }
        }

        if (group.Count > 0) {
            yield return new(group, null);
        }
    }

    /// <summary>Measures a block element's own rectangle against the flow's current width.</summary>
    internal static (float Width, float Height) MeasureBlock(IElement block, float contentWidth) => block switch {
        Image image => BlockElementLayout.MeasureImage(image, contentWidth),
        VectorGraphic vectorGraphic => BlockElementLayout.MeasureVectorGraphic(vectorGraphic, contentWidth),
        _ => throw new InvalidOperationException($"Unexpected flow block element {block.GetType().Name}.")
    };

    /// <summary>Position of a block element's own alignment override within the flow, or null to inherit the enclosing container's
    /// alignment.</summary>
    internal static TextAlignment? BlockAlignment(IElement block) => block switch {
        Image image => image.Alignment,
        VectorGraphic vectorGraphic => vectorGraphic.Alignment,
        _ => null
    };

    /// <summary>Column flow: composes inline <paramref name="children"/> at <paramref name="x"/> within the given column, starting at
    /// vertical offset <paramref name="y"/>, and appends one box per line fragment (and one per block element) to
    /// <paramref name="target"/>. The paragraph's left, right and first-line indents from <paramref name="style"/> narrow the column
    /// before wrapping. Returns the height the flow consumed.
    ///
    /// A line's alignment is taken from the first of its fragments that carries one; when none does, <paramref name="fallbackAlignment"/>
    /// is used, with a left fallback turned to the right on a right-to-left line.</summary>
    public static float Flow(List<LayoutBox> target, IReadOnlyList<IElement> children, float x, float y, float availableWidth,
        TextMeasurer measurer, TextAlignment fallbackAlignment, FieldFormatter? fields = null, ParagraphStyle? style = null, Hyphenator? hyphenator = null,
        FootnoteContext? footnotes = null) {
        var options = ParagraphLayoutOptions.From(style);
        var indentLeft = x + options.IndentLeft;
        var contentWidth = availableWidth - options.IndentLeft - options.IndentRight;
        // Only indents force the one-point floor; with no indents a zero or negative width passes
        // through to the line breaker unchanged.
        if (options.IndentLeft + options.IndentRight > 0f) {
            contentWidth = Math.Max(1f, contentWidth);
        }
        // A first-line indent as wide as the content would leave no room for text, so it is
        // dropped rather than narrowing the first line to zero or below.
        var firstLineOffset = options.IndentFirstLine < contentWidth ? options.IndentFirstLine : 0f;
        var cursor = y;
        var firstSegment = true;

        foreach (var segment in SegmentChildren(children)) {
            // A block element sits on its own vertical band at the current cursor and pushes later
            // text below it by its full height; no extra leading is added around it.
            if (segment.Block is { } blockElement) {
                var (blockWidth, blockHeight) = MeasureBlock(blockElement, contentWidth);
                var blockAlignment = BlockAlignment(blockElement) ?? fallbackAlignment;
                // Block alignment ignores text direction, so a left fallback stays left even in a
                // right-to-left paragraph, unlike text lines.
                var blockX = blockAlignment switch {
                    TextAlignment.CENTER => indentLeft + (contentWidth - blockWidth) / 2f,
                    TextAlignment.RIGHT => indentLeft + contentWidth - blockWidth,
                    _ => indentLeft
                };
                target.Add(new(blockX, cursor, blockWidth, blockHeight, blockElement));
                cursor += blockHeight;
                firstSegment = false;
                continue;
            }

            // The first-line indent applies only when inline text opens the paragraph; text that
            // resumes after a leading image or graphic starts at the plain left indent.
            var inlineFirstLineOffset = firstSegment ? firstLineOffset : 0f;
            var inlineRuns = BuildInlineRuns(segment.Runs!, fields, footnotes);
            // The narrower first-line width is passed only when there is a positive first-line
            // offset; null lets every line use the full content width.
            var lines = LineBreaker.Wrap(inlineRuns, contentWidth, measurer,
                inlineFirstLineOffset > 0 ? contentWidth - inlineFirstLineOffset : null, hyphenator, style?.Direction ?? default);
            cursor += AppendFragmentBoxes(target, lines, indentLeft, cursor, contentWidth, fallbackAlignment, inlineFirstLineOffset, options);
            firstSegment = false;
        }

        // The height consumed, not the end position, so callers can stack flows from any starting
        // offset.
        return cursor - y;
    }

    /// <summary>Builds the line breaker's input for a paragraph's inline children, one run per element, in document order. A page-number
    /// or date field is substituted with its formatted text from <paramref name="fields"/> before wrapping, so the field takes part in
    /// line breaking like any other inline text; a <see cref="Footnote"/> is substituted with its reference marker from
    /// <paramref name="footnotes"/>. Any other element type is rejected.</summary>
    public static List<InlineRun> BuildInlineRuns(IReadOnlyList<IElement> children, FieldFormatter? fields = null, FootnoteContext? footnotes = null) {
        var runs = new List<InlineRun>(children.Count);

        foreach (var child in children) {
            // Every child becomes exactly one run, keeping the run list index-aligned with the
            // children.
            runs.Add(child switch {
                Text text => new InlineRun(text, text.Content, text.Style, text.Inline),
                TextLink link => new InlineRun(link, link.Content, link.Style, link.Inline),
                DocumentField field => new InlineRun(field, (fields ?? throw new NotSupportedException("Page fields (PageNumber/TotalPages/RenderDate/PageXofY) are not supported inside footnote bodies.")).Format(field), field.Style, field.Inline),
                Footnote footnote => new InlineRun(footnote, (footnotes ?? throw new NotSupportedException("A footnote is only supported in the document body, not in a page header or footer.")).MarkerText(footnote), footnote.MarkerStyle, Inline: true),
                _ => throw new NotSupportedException($"Paragraph does not support child element type '{child.GetType().Name}'.")
            });
        }

        return runs;
    }

    /// <summary>Appends one <see cref="LayoutBox"/> per line fragment of <paramref name="lines"/> to <paramref name="target"/>, starting at
    /// <paramref name="y"/> within the column at <paramref name="x"/> of width <paramref name="availableWidth"/>. A line's effective
    /// alignment is read from that line's own fragments (see <see cref="LineAlignment"/>); <paramref name="fallbackAlignment"/> is used for
    /// lines whose fragments carry none. The first line starts <paramref name="firstLineIndent"/> further right and is that much narrower.
    /// <paramref name="options"/> supplies the extra leading added between consecutive lines. Lines that overflow are left unaligned.
    /// Returns the height the lines consumed.</summary>
    public static float AppendFragmentBoxes(List<LayoutBox> target, IReadOnlyList<TextLine> lines, float x, float y, float availableWidth, TextAlignment fallbackAlignment, float firstLineIndent = 0f, ParagraphLayoutOptions options = default) {
        var cursor = y;

        for (var i = 0; i < lines.Count; i++) {
            var line = lines[i];
            var lineX = i == 0 ? x + firstLineIndent : x;
            var lineWidth = i == 0 ? availableWidth - firstLineIndent : availableWidth;
            var fragmentX = lineX;
            var extraPerSpace = 0f;

            // An explicit alignment on the line wins; otherwise a right-to-left line turns a left fallback to the right.
            var alignment = LineAlignment(line) is { } explicitAlignment
                ? explicitAlignment
                : line.RightToLeft && fallbackAlignment == TextAlignment.LEFT ? TextAlignment.RIGHT : fallbackAlignment;
            // An overflowing line keeps its start at the line's left edge; centring or
            // right-aligning it would push text past the left edge.
            if (!line.Overflows) {
                switch (alignment) {
                    case TextAlignment.CENTER:
                        fragmentX = lineX + (lineWidth - line.Width) / 2f;
                        break;

                    case TextAlignment.RIGHT:
                        fragmentX = lineX + lineWidth - line.Width;
                        break;

                    case TextAlignment.JUSTIFY:
                        // The last line of a justified paragraph and a line without spaces stay
                        // left-aligned. Example: 20 points of slack over 4 spaces adds 5 points to
                        // each space.
                        if (!line.IsLastLine && line.SpaceCount > 0) {
                            extraPerSpace = (lineWidth - line.Width) / line.SpaceCount;
                        }
                        break;
                }
            }

            // Counts the spaces in earlier fragments on this line, so each fragment is shifted
            // right by the widening already spent on the spaces before it.
            var fragmentOffset = 0;
            foreach (var fragment in line.Fragments) {
                // A fragment's own width grows by its share of the widened spaces, so adjacent
                // fragments stay flush after justification.
                target.Add(new(fragmentX + fragment.XOffset + fragmentOffset * extraPerSpace, cursor, fragment.Width + fragment.SpaceCount * extraPerSpace, line.Height, fragment.Source!, fragment.Text,
                    new TextFragmentInfo(extraPerSpace, fragment.RightToLeft, null)));
                fragmentOffset += fragment.SpaceCount;
            }

            cursor += line.Height;
            // Leading goes only between lines; the last line adds none, so the returned height
            // ends at the last line's bottom.
            if (i < lines.Count - 1) {
                cursor += options.ExtraLeading(line.Height);
            }
        }

        return cursor - y;
    }

    /// <summary>The first explicit <see cref="TextAlignment"/> carried by any fragment style of <paramref name="line"/>, or null if no
    /// fragment carries one.</summary>
    private static TextAlignment? LineAlignment(TextLine line) {
        // Fragments are checked in order, so the earliest fragment with an explicit alignment
        // decides for the whole line.
        foreach (var fragment in line.Fragments) {
            if (fragment.Style?.Alignment is { } alignment) {
                return alignment;
            }
        }

        return null;
    }
}

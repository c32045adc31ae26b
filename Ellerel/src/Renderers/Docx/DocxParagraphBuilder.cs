/*
 * Converts source-model paragraphs into WordprocessingML paragraphs, runs, fields and hyperlinks.
 * BuildParagraphs finds the source paragraphs. BuildParagraphsFromModel splits each one wherever a
 * block element starts. BuildParagraph then turns each piece into a single Paragraph, tracking
 * whether output sits at the start of a line so that block elements get a Break first. Run,
 * paragraph and spacing formatting comes from BuildRunProperties and ApplyParagraphStyle. The
 * zero-spacing helpers are shared with the page-break and horizontal-line paragraphs, which carry
 * no text.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Ellerel.Core;
using Ellerel.Fonts.Shared;
using Ellerel.Layout;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using Footnote = Ellerel.Core.Footnote;

namespace Ellerel.Renderers.Docx;

// Builds WordprocessingML paragraphs from the source model's Paragraph/Text/TextStyle elements.
internal static partial class DocxParagraphBuilder
{
    private const float DEFAULT_FONT_SIZE = 10f;

    /// <summary>
    /// Font used when a style names no family.
    /// </summary>
    private static readonly string DefaultFontFamily = FontDefaults.OfficeName(BuiltinFamily.SANS);

    // Each line break inside a value becomes a Break in WordprocessingML.
    private static readonly string[] NewlineSeparators = ["\r\n", "\n", "\r"];

    public static List<Paragraph> BuildParagraphs(
        LayoutBox box,
        IReadOnlyDictionary<string, string>? hyperlinkRelIds = null,
        DateTimeOffset? renderDate = null,
        IReadOnlyDictionary<IElement, ImageRef>? imageRefs = null,
        IReadOnlyDictionary<IElement, int>? footnoteNumbers = null)
    {
        // Prefer the source model over the laid-out boxes.
        if (box.SourceElement is Ellerel.Core.Paragraph source)
        {
            // A box backed directly by a paragraph ignores its laid-out children entirely.
            return BuildParagraphsFromModel(source, hyperlinkRelIds, renderDate, imageRefs, footnoteNumbers);
        }

        var paragraphs = new List<Paragraph>();
        // Only direct children are searched. Children without a source paragraph are dropped, so
        // the result may be empty.
        foreach (var child in box.Children)
        {
            if (child.SourceElement is Ellerel.Core.Paragraph s)
            {
                paragraphs.AddRange(BuildParagraphsFromModel(s, hyperlinkRelIds, renderDate, imageRefs, footnoteNumbers));
            }
        }

        return paragraphs;
    }

    public static List<Paragraph> BuildParagraphsFromModel(
        Ellerel.Core.Paragraph source,
        IReadOnlyDictionary<string, string>? hyperlinkRelIds,
        DateTimeOffset? renderDate = null,
        IReadOnlyDictionary<IElement, ImageRef>? imageRefs = null,
        IReadOnlyDictionary<IElement, int>? footnoteNumbers = null)
    {
        // Group children into chunks, each starting at a block element (or at the beginning).
        var chunks = new List<List<IElement>>();
        foreach (var element in source.Children)
        {
            // Only Image always counts as block. Any other element type, such as Footnote or
            // VectorGraphic, counts as inline and so never starts a new chunk.
            var isInline = element is Ellerel.Core.Text t ? t.Inline : element is TextLink lk ? lk.Inline : element is DocumentField df ? df.Inline : element is Image ? false : true;
            // A new chunk opens for the first element and at every block element. For [inline a,
            // inline b, Image, inline c] this gives [[a, b], [Image, c]].
            if (chunks.Count == 0 || (isInline == false && chunks[^1].Count > 0))
            {
                chunks.Add([]);
            }
            chunks[^1].Add(element);
        }
        // An empty source still yields one empty paragraph, so its spacing is kept.
        if (chunks.Count == 0) chunks.Add([]);

        var paragraphs = new List<Paragraph>(chunks.Count);
        for (var i = 0; i < chunks.Count; i++)
        {
            ParagraphStyle? style = source.Style;
            // A single chunk keeps the style unchanged. With two or more chunks the first keeps
            // only SpacingBefore, the last keeps only SpacingAfter, and middle ones keep neither.
            if (style is not null && chunks.Count > 1)
            {
                // Spacing-before should only apply before the first block of the source paragraph,
                // and spacing-after only after the last block. Inner breaks keep the body rhythm.
                style = style with
                {
                    SpacingBefore = i == 0 ? style.SpacingBefore : null,
                    SpacingAfter = i == chunks.Count - 1 ? style.SpacingAfter : null
                };
            }
            var paragraph = new Ellerel.Core.Paragraph(chunks[i], style);
            paragraphs.Add(BuildParagraph(paragraph, hyperlinkRelIds, footnoteNumbers: footnoteNumbers, renderDate: renderDate, imageRefs: imageRefs));
        }
        return paragraphs;
    }

    public static Paragraph BuildParagraph(
        Ellerel.Core.Paragraph source,
        IReadOnlyDictionary<string, string>? hyperlinkRelIds = null,
        int? numberingId = null,
        DateTimeOffset? renderDate = null,
        IReadOnlyDictionary<IElement, ImageRef>? imageRefs = null,
        int numberingLevel = 0,
        IReadOnlyDictionary<IElement, int>? footnoteNumbers = null)
    {
        var properties = new ParagraphProperties();
        if (numberingId.HasValue)
        {
            properties.Append(new NumberingProperties(
                new NumberingLevelReference { Val = numberingLevel },
                new NumberingId { Val = numberingId.Value }));
        }

        foreach (var child in source.Children)
        {
            // Justification comes from the first child that has an alignment. Alignments on later
            // children are ignored.
            Ellerel.Core.TextAlignment? align = child is Ellerel.Core.Text t ? t.Style?.Alignment : child is TextLink lk ? lk.Style?.Alignment : child is DocumentField df ? df.Style?.Alignment : child is Image im ? im.Alignment : null;
            if (align is { } a)
            {
                properties.Justification = new Justification { Val = MapAlignment(a) };
                break;
            }
        }

        ApplyParagraphStyle(properties, source.Style);

        var paragraph = new Paragraph { ParagraphProperties = properties };
        // True while output is at the start of a line. A block element seen while this is false is
        // preceded by a Break run.
        var freshLine = true;

        foreach (var child in source.Children)
        {
            bool isImage = child is Image || child is VectorGraphic;
            if (isImage)
            {
                // An image or vector graphic without an entry in imageRefs is skipped and leaves
                // freshLine unchanged.
                if (imageRefs is not null && imageRefs.TryGetValue(child, out var imageRef))
                {
                    if (!freshLine)
                    {
                        paragraph.Append(new Run(new Break()));
                    }
                    paragraph.Append(DocxImageBuilder.BuildImageRun(imageRef.Box, imageRef.RelId, imageRef.Index, imageRef.SvgRelId));
                    freshLine = false;
                }
                continue;
            }

            if (child is DocumentField field)
            {
                // An inline field (e.g. a page number after body text) stays on the current
                // line; a block field always gets its own line.
                if (!field.Inline && !freshLine)
                {
                    paragraph.Append(new Run(new Break()));
                }
                foreach (var fieldElement in BuildFieldElements(field, renderDate))
                {
                    paragraph.Append(fieldElement);
                }
                // freshLine stays false even after a block field, so following inline text
                // continues on the field's line.
                freshLine = false;
                continue;
            }

            // A footnote without a number falls through to the switch default. That yields empty
            // content, so nothing is written for it.
            if (child is Footnote footnote && footnoteNumbers?.TryGetValue(footnote, out var number) == true)
            {
                paragraph.Append(DocxFootnoteBuilder.BuildReferenceRun(footnote, number));
                freshLine = false;
                continue;
            }

            var (style, content, inline) = child switch
            {
                Ellerel.Core.Text text => (text.Style, text.Content, text.Inline),
                TextLink link => (link.Style, link.Content, link.Inline),
                _ => (null as TextStyle, string.Empty, true)
            };

            if (!inline && !freshLine)
            {
                // A block Text/TextLink should not continue on the preceding line.
                paragraph.Append(new Run(new Break()));
                // This is set so that an empty block text, skipped just below, still leaves the
                // line marked fresh.
                freshLine = true;
            }

            if (content.Length == 0)
            {
                continue;
            }

            var run = BuildRun(style, content);

            // A link whose Url has no relationship id is written as a plain run, without a
            // hyperlink.
            if (child is TextLink textLink && hyperlinkRelIds is not null && hyperlinkRelIds.TryGetValue(textLink.Url, out var relId))
            {
                paragraph.Append(new Hyperlink(run) { Id = relId, History = true });
            }
            else
            {
                paragraph.Append(run);
            }

            // BuildRun turns a trailing newline into a Break, so "abc\n" ends the line and the
            // next block element needs no extra Break.
            freshLine = content[^1] is '\n' or '\r';
        }

        return paragraph;
    }

    private static IEnumerable<OpenXmlElement> BuildFieldElements(DocumentField field, DateTimeOffset? renderDate)
    {
        // RENDER_DATE is fully deterministic, so it's written as a plain run rather
        // than a Word field.
        if (field.Kind == FieldKind.RENDER_DATE)
        {
            // The date is resolved here instead of being left to the viewer. The given renderDate
            // wins, and otherwise FieldResolver supplies one.
            var context = new FieldContext(1, 1, renderDate ?? FieldResolver.ResolveRenderDate(null));
            return [BuildRun(field.Style, FieldResolver.Format(field, context))];
        }

        // Any kind other than PAGE_NUMBER and RENDER_DATE is written as a NUMPAGES field.
        var instruction = field.Kind == FieldKind.PAGE_NUMBER ? " PAGE " : " NUMPAGES ";

        var beginRun = new Run { RunProperties = BuildRunProperties(field.Style) };
        // Dirty marks the field result as stale, so Word recalculates it when it opens the
        // document.
        beginRun.Append(new FieldChar { FieldCharType = FieldCharValues.Begin, Dirty = true });

        // Every part of the field gets the same run properties, so the instruction and the cached
        // result keep the field's formatting.
        var instructionRun = new Run { RunProperties = BuildRunProperties(field.Style) };
        instructionRun.Append(new FieldCode(instruction) { Space = SpaceProcessingModeValues.Preserve });

        var separateRun = new Run { RunProperties = BuildRunProperties(field.Style) };
        separateRun.Append(new FieldChar { FieldCharType = FieldCharValues.Separate });

        var endRun = new Run { RunProperties = BuildRunProperties(field.Style) };
        endRun.Append(new FieldChar { FieldCharType = FieldCharValues.End });

        // A cached placeholder makes the field render a number even if a viewer does not evaluate it.
        return [beginRun, instructionRun, separateRun, BuildRun(field.Style, "1"), endRun];
    }

    /// <summary>
    /// The run formatting of a style, in the element order the schema requires. A family this
    /// library resolves itself is written as the Office font it stands in for.
    /// </summary>
    public static RunProperties BuildRunProperties(TextStyle? style)
    {
        // Three cases apply: no family gives the default, a known family is replaced by the Office
        // name of its class, and any other name is written as given.
        var family = style?.FontFamily is not { } requested ? DefaultFontFamily
            : FontDefaults.IsKnownFamily(requested) ? FontDefaults.OfficeName(FontDefaults.Classify(requested)) : requested;
        var properties = new RunProperties(new RunFonts { Ascii = family, HighAnsi = family, ComplexScript = family });
        // Elements are appended in a fixed order: fonts, bold, italic, strike, color, spacing,
        // size, underline, vertical alignment. Moving an Append changes that order in the output.
        if (style?.FontWeight.IsBold() == true) properties.Append(new Bold());
        if (style?.Italic == true) properties.Append(new Italic());
        if (style?.Strikethrough == true) properties.Append(new Strike());
        if (style?.Color is { } color) properties.Append(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = color.ToOpaqueHex() });
        // A letter spacing of zero is omitted rather than written as 0.
        if (style?.LetterSpacing is { } spacing && spacing != 0) properties.Append(new Spacing { Val = spacing.ToTwips() });
        // Sizes are in half-points: 10 pt is 20.
        var halfPoints = ((int)Math.Round((style?.FontSize ?? DEFAULT_FONT_SIZE) * 2)).ToString(CultureInfo.InvariantCulture);
        // The same size is written for complex-script text as for other text.
        properties.Append(new FontSize { Val = halfPoints }, new FontSizeComplexScript { Val = halfPoints });
        if (style?.Underline == true) properties.Append(new Underline { Val = UnderlineValues.Single });
        if (style?.Script is TextScript.SUPERSCRIPT or TextScript.SUBSCRIPT)
            properties.Append(new VerticalTextAlignment
            {
                Val = style.Script == TextScript.SUPERSCRIPT ? VerticalPositionValues.Superscript : VerticalPositionValues.Subscript
            });
        return properties;
    }

    public static Run BuildRun(TextStyle? style, string value) // Caller skips empty chunks.
    {
        var run = new Run { RunProperties = BuildRunProperties(style) };
        // "\r\n" is listed first, so String.Split treats a CRLF as one separator rather than a CR
        // followed by an LF. For example, "a\r\nb" gives Text a, Break, Text b.
        var parts = value.Split(NewlineSeparators, StringSplitOptions.None);

        for (var i = 0; i < parts.Length; i++)
        {
            // Every separator yields a Break even when the text next to it is empty, so "\n\n"
            // produces two Breaks and no Text.
            if (i > 0)
            {
                run.Append(new Break());
            }
            if (parts[i].Length > 0)
            {
                // Preserve keeps leading and trailing spaces, which WordprocessingML would
                // otherwise drop.
                run.Append(new Text(parts[i]) { Space = SpaceProcessingModeValues.Preserve });
            }
        }

        return run;
    }

    public static JustificationValues MapAlignment(Ellerel.Core.TextAlignment alignment)
    {
        // JUSTIFY maps to Both, Word's justified value. Any unlisted value falls back to Left.
        return alignment switch
        {
            Ellerel.Core.TextAlignment.LEFT => JustificationValues.Left,
            Ellerel.Core.TextAlignment.CENTER => JustificationValues.Center,
            Ellerel.Core.TextAlignment.RIGHT => JustificationValues.Right,
            Ellerel.Core.TextAlignment.JUSTIFY => JustificationValues.Both,
            _ => JustificationValues.Left
        };
    }

    public static void ApplyParagraphStyle(ParagraphProperties properties, ParagraphStyle? style)
    {
        // Without a style the paragraph gets no indentation, direction or shading, only zero
        // spacing.
        if (style is null)
        {
            // No author styling: zero paragraph spacing with a single line pitch.
            properties.SpacingBetweenLines = ZeroSpacing();
            return;
        }

        // Line is in 240ths of a single line under the Auto rule. LineSpacing is scaled against
        // the default multiplier, so a value equal to it gives 240 and twice it gives 480. A null
        // value also gives 240.
        var lineSpacing = (int)MathF.Round(240f * (style.LineSpacing ?? FontDefaults.LINE_HEIGHT_MULTIPLIER) / FontDefaults.LINE_HEIGHT_MULTIPLIER);
        properties.SpacingBetweenLines = new SpacingBetweenLines
        {
            Before = SpacingTwips(style.SpacingBefore),
            After = SpacingTwips(style.SpacingAfter),
            Line = lineSpacing.ToString(CultureInfo.InvariantCulture),
            LineRule = LineSpacingRuleValues.Auto
        };

        // An Indentation element is only created when at least one indent is set. Unset sides are
        // left out of it.
        if (style.IndentLeft is not null || style.IndentRight is not null || style.IndentFirstLine is not null)
        {
            var indentation = new Indentation();
            if (style.IndentLeft is { } left)
            {
                // Indents go through SpacingTwips, so negative values become 0.
                indentation.Left = SpacingTwips(left);
            }
            if (style.IndentRight is { } right)
            {
                indentation.Right = SpacingTwips(right);
            }
            if (style.IndentFirstLine is { } first)
            {
                indentation.FirstLine = SpacingTwips(first);
            }
            properties.Indentation = indentation;
        }

        // Right-to-left paragraphs get a right-to-left base direction (w:pPr/w:bidi).
        if (style.Direction == Ellerel.Core.TextDirection.RIGHT_TO_LEFT)
        {
            properties.BiDi = new BiDi();
        }

        if (style.BackgroundColor is { } background)
        {
            // Clear shading with a fill gives a solid background in the fill color.
            properties.Shading = new Shading
            {
                Val = ShadingPatternValues.Clear,
                Color = "auto",
                Fill = background.ToOpaqueHex()
            };
        }
    }

    private static string? SpacingTwips(float? points)
    {
        // A null or negative value becomes "0", so this never returns null. Other values are
        // converted to twips and rounded to the nearest whole number.
        return ((int)MathF.Round(Math.Max(0, points ?? 0) * DocxConversions.TWIPS_PER_POINT))
            .ToString(CultureInfo.InvariantCulture);
    }

    // Zero spacing before and after, with a single line pitch.
    public static SpacingBetweenLines ZeroSpacing() => new()
    {
        Before = "0",
        After = "0",
        Line = "240",
        LineRule = LineSpacingRuleValues.Auto
    };

    public static void ApplyZeroSpacing(Paragraph paragraph)
    {
        // Existing properties are kept and only their spacing is replaced.
        paragraph.ParagraphProperties ??= new ParagraphProperties();
        paragraph.ParagraphProperties.SpacingBetweenLines = ZeroSpacing();
    }

    public static Paragraph BuildPageBreakParagraph()
    {
        // Zero spacing keeps the break paragraph from adding space before or after it.
        var paragraph = new Paragraph(new Run(new Break { Type = BreakValues.Page }));
        ApplyZeroSpacing(paragraph);
        return paragraph;
    }

    public static Paragraph BuildHorizontalLineParagraph(HorizontalLine line, LayoutBox box, float contentWidth)
    {
        var colorHex = (line.Color ?? Colors.Black).ToOpaqueHex();
        // Border sizes are in eighths of a point. The value is truncated and then raised to at
        // least 1, so 0.9 pt gives 7 and 0.1 pt gives 1.
        var sizeEighthPoints = (uint)Math.Max(1, (int)(line.Thickness * 8));
        var properties = new ParagraphProperties(
            new ParagraphBorders(
                new BottomBorder
                {
                    Val = line.Style.ToBorderValue(),
                    Size = sizeEighthPoints,
                    Space = 0,
                    Color = colorHex
                }));

        // A line narrower than the content area is positioned with left/right indentation.
        if (contentWidth - box.Width > 0.01f)
        {
            // box.X is used as the offset from the content area's left edge. With contentWidth
            // 400, X 50 and Width 200, the left indent is 50 pt and the right is 150 pt, both in
            // twips.
            properties.Indentation = new Indentation
            {
                Left = box.X.ToTwips().ToString(CultureInfo.InvariantCulture),
                Right = (contentWidth - box.X - box.Width).ToTwips().ToString(CultureInfo.InvariantCulture)
            };
        }

        // The paragraph holds no runs, so only its bottom border is visible.
        var paragraph = new Paragraph(properties);
        ApplyZeroSpacing(paragraph);
        return paragraph;
    }
}

/*
 * Writes a paragraph as one block element per line group and renders the inline runs inside each
 * one. WriteParagraph splits the children with GroupIntoLines. It then picks each line's class
 * from the paragraph style, the first alignment FirstAlignment finds, and whether the line is
 * first or last, and passes each run to WriteRun. WriteRun sends images, vector graphics, fields
 * and numbered footnotes to their own writers. Text and links go through WriteStyledContent, which
 * nests an anchor or span, then sup or sub, around the text.
 */
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Html;

/// <summary>
/// HTML for paragraphs and their inline runs.
///
/// Paragraph-level properties live on a class through the style registry.
/// </summary>
internal static class HtmlParagraphBuilder
{
    /// <summary>
    /// Emit a paragraph.
    ///
    /// When a heading owns the paragraph its first line becomes
    /// <c>h1</c>–<c>h6</c> carrying the id, with the heading reset class
    /// joined before the paragraph class.
    /// </summary>
    public static void WriteParagraph(HtmlWriter w, HtmlStyleRegistry styles, Paragraph source,
                                      HtmlRenderContext ctx, OutlineHeading? heading = null, string? headingId = null)
    {
        // One element per line.
        var lines = GroupIntoLines(source);

        // The first and last flags let the registry style a line by its position. With three lines
        // the flags are (true, false), (false, false) and (false, true), and a single line is both
        // first and last.
        for (var index = 0; index < lines.Count; index++)
        {
            var runs = lines[index];
            var first = index == 0;
            var last = index == lines.Count - 1;

            var alignment = FirstAlignment(runs);
            var cls = styles.GetParagraphClass(source.Style, alignment, first, last);
            // Only the first line becomes the heading element and carries the id; any later lines
            // of a heading paragraph are written as p.
            var isHeading = heading is not null && first;
            var tag = isHeading ? $"h{heading!.Level}" : "p";
            // Null classes are dropped before joining, so a reset class "a" and a paragraph class
            // "b" give "a b", and a null reset class leaves just "b".
            var merged = isHeading
                ? string.Join(' ', new[] { styles.GetHeadingResetClass(), cls }.Where(c => c is not null))
                : cls;
            // With no direction set (AUTO), dir="auto" lets the browser take the direction from
            // the text, as the layout does per paragraph.
            var dir = source.Style?.Direction switch
            {
                TextDirection.LEFT_TO_RIGHT => "ltr",
                TextDirection.RIGHT_TO_LEFT => "rtl",
                _ => "auto",
            };

            w.Open(tag, ("class", merged), ("id", isHeading ? headingId : null), ("dir", dir));
            foreach (var run in runs)
                WriteRun(w, styles, run, ctx);
            w.Close(tag);
            w.Line();
        }
    }

    /// <summary>
    /// Splits a paragraph's children into lines: every child that is not
    /// inline starts a new one.
    /// </summary>
    internal static List<List<IElement>> GroupIntoLines(Paragraph source)
    {
        var lines = new List<List<IElement>>();
        foreach (var child in source.Children)
        {
            // An Image always starts a line. Text, links and fields start one only when they are
            // marked not inline, and vector graphics and footnotes never do.
            bool starts = child is Text { Inline: false }
                       or TextLink { Inline: false }
                       or DocumentField { Inline: false }
                       or Image;
            // The first child always opens the first line. For example, [inline text, image,
            // inline text] becomes [[text], [image, text]], because the text after the image joins
            // the image's line.
            if (lines.Count == 0 || (starts && lines[^1].Count > 0))
                lines.Add(new List<IElement>());
            lines[^1].Add(child);
        }

        // A paragraph with no children still yields one empty line, so WriteParagraph writes one
        // empty element and a heading's id is kept.
        if (lines.Count == 0)
            lines.Add(new List<IElement>());

        return lines;
    }

    internal static TextAlignment? FirstAlignment(IReadOnlyList<IElement> runs)
    {
        foreach (var run in runs)
        {
            // The first run that carries any alignment decides it. Vector graphics and footnotes
            // never supply one.
            TextAlignment? alignment = run switch
            {
                Text text => text.Style?.Alignment,
                TextLink link => link.Style?.Alignment,
                DocumentField field => field.Style?.Alignment,
                Image image => image.Alignment,
                _ => null,
            };
            if (alignment.HasValue)
                return alignment;
        }
        return null;
    }

    internal static void WriteRun(HtmlWriter w, HtmlStyleRegistry styles, IElement run, HtmlRenderContext ctx)
    {
        switch (run)
        {
            case Image image:
                HtmlImageBuilder.WriteInlineImage(w, styles, image, ctx);
                return;
            case VectorGraphic graphic:
                HtmlImageBuilder.WriteInlineVectorGraphic(w, styles, graphic, ctx);
                return;
            case DocumentField field:
                WriteField(w, styles, field, ctx);
                return;
            // A footnote with no number in the context drops through to the match below, gets
            // empty content and writes nothing.
            case Footnote note when ctx.FootnoteNumbers.TryGetValue(note, out var number):
                HtmlFootnoteBuilder.WriteMarker(w, styles, note, number);
                return;
        }

        // Any other element type gets empty content and no URL, so the check below skips it.
        var (style, content, url) = run switch
        {
            Text text => (text.Style, text.Content, (string?)null),
            TextLink link => (link.Style, link.Content, link.Url),
            _ => ((TextStyle?)null, string.Empty, (string?)null),
        };

        // Empty text writes nothing, but a link with empty text still writes an empty anchor.
        if (content.Length == 0 && url is null)
            return;

        WriteStyledContent(w, styles, style, content, url);
    }

    private static void WriteField(HtmlWriter w, HtmlStyleRegistry styles, DocumentField field, HtmlRenderContext ctx)
    {
        // Only render-date fields produce output here; every other field kind writes nothing.
        if (field.Kind != FieldKind.RENDER_DATE)
            return;

        // Resolve as page 1 of 1 with the render date of the context.
        var fieldContext = new FieldContext(1, 1, ctx.RenderDate);
        // The output is resolved as a single page, so the field is given page 1 of 1.
        WriteStyledContent(w, styles, field.Style, FieldResolver.Format(field, fieldContext), null);
    }

    private static void WriteStyledContent(HtmlWriter w, HtmlStyleRegistry styles, TextStyle? style,
                                           string content, string? url)
    {
        var runClass = styles.GetRunClass(style);
        var vertical = style?.Script switch
        {
            TextScript.SUPERSCRIPT => "sup",
            TextScript.SUBSCRIPT => "sub",
            _ => null,
        };
        // This flag records whether an outer element was opened, so the closing tag mirrors the
        // opening. A link takes the run class itself, so a styled superscript link nests as a,
        // then sup, then the text.
        var wrap = url is not null || runClass is not null;

        // HtmlEscape.Url turns javascript:, vbscript: and data: URLs into "#".
        if (url is not null)
            w.Open("a", ("href", HtmlEscape.Url(url)), ("class", runClass));
        else if (runClass is not null)
            w.Open("span", ("class", runClass));

        if (vertical is not null)
            w.Open(vertical);

        w.Text(content);

        if (vertical is not null)
            w.Close(vertical);

        if (wrap)
            w.Close(url is not null ? "a" : "span");
    }
}

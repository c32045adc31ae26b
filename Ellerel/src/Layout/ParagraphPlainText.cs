namespace Ellerel.Layout;

using Ellerel.Core;

/// <summary>
/// Paragraph-scoped plain-text projection. Flattens a paragraph's children to a single string
/// while placing a line break before each non-inline child, except when the previously
/// emitted character is already a line break. Non-text children contribute an empty string.
/// </summary>
internal static class ParagraphPlainText
{
    /// <summary>Projects <paramref name="paragraph"/> to a single plain-text string.</summary>
    public static string Flatten(Paragraph paragraph)
    {
        // A lone text child is returned unchanged, even when it is not inline, since no separator
        // could apply.
        if (paragraph.Children is [Text single]) // single top-level text child — return verbatim
        {
            return single.Content;
        }

        var builder = new System.Text.StringBuilder();
        foreach (var child in paragraph.Children)
        {
            // Images, footnotes and fields are treated as non-inline but are dropped by the
            // empty-content check below.
            var (content, inline) = child switch
            {
                Text t => (t.Content, t.Inline),
                TextLink link => (link.Content, link.Inline),
                Image => (string.Empty, false),
                Footnote => (string.Empty, false),
                DocumentField => (string.Empty, false),
                _ => throw new NotSupportedException(
                    $"Paragraph plain-text projection does not support child element type '{child.GetType().Name}'."),
            };

            // Empty children are skipped before the separator check, so an image between two
            // blocks adds no blank line.
            if (content.Length == 0)
            {
                continue;
            }

            // Separator decision reads the builder BEFORE this child's content is appended.
            if (!inline
                && builder.Length > 0
                && builder[^1] is not ('\n' or '\r'))
            {
                // One newline only, and never at the start; content that already ends in CR or LF
                // gets no second break.
                builder.Append('\n');
            }

            builder.Append(content);
        }

        return builder.ToString();
    }
}

using System;
using System.Text;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Xlsx;

/// <summary>
/// Translates header/footer content into the XLSX print-header format string: <c>&amp;L</c>/
/// <c>&amp;C</c>/<c>&amp;R</c> section switches and the <c>&amp;P</c>/<c>&amp;N</c> page codes,
/// with a literal <c>&amp;</c> doubled.
/// </summary>
internal static class XlsxHeaderFooterText
{
    // Header/footer text is trimmed to this length.
    private const int MAX_LENGTH = 255;

    /// <summary>
    /// Joins each paragraph's coded string with a newline and throws on the first non-paragraph
    /// child; an empty band yields an empty string.
    /// </summary>
    public static string Build(PageBand band, DateTimeOffset renderDate)
    {
        StringBuilder builder = new();
        foreach (IElement child in band.Children)
        {
            if (child is not Paragraph paragraph) {
                // The print header is text-only, so any other element cannot be represented.
                throw new NotSupportedException(
                    $"A header/footer with page fields maps to the XLSX print header, which can only " +
                    $"carry text - remove the '{child.GetType().Name}' element or the page fields.");
            }

            if (builder.Length > 0)
                builder.Append('\n');
            builder.Append(Build(paragraph, renderDate));
        }

        // Cuts at 255 characters without regard to codes, so a trailing "&" or "&&" pair can be
        // split; a 300-character result keeps its first 255.
        return builder.Length <= MAX_LENGTH ? builder.ToString() : builder.ToString(0, MAX_LENGTH);
    }

    public static string Build(Paragraph paragraph, DateTimeOffset renderDate)
    {
        StringBuilder builder = new();

        // The whole header collapses to one alignment slot, picked by the first element that
        // carries an alignment.
        builder.Append(SectionCode(paragraph));

        // Starts true so the first non-inline part gets no leading newline.
        bool needsBreak = true;
        foreach (IElement child in paragraph.Children)
        {
            (string Value, bool Inline) part = child switch
            {
                Text text => (Escape(text.Content), text.Inline),
                TextLink link => (Escape(link.Content), link.Inline),
                DocumentField field => (FieldCode(field, renderDate), field.Inline),
                _ => (string.Empty, true)
            };

            // Empty parts, including unknown element kinds and unmapped field kinds, are skipped
            // and leave the break state unchanged.
            if (part.Value.Length == 0)
                continue;

            // A non-inline part starts a new line unless the previous part already ended in a line
            // break, so breaks are never doubled.
            if (!part.Inline && !needsBreak)
                builder.Append('\n');

            builder.Append(part.Value);
            needsBreak = part.Value[^1] is '\n' or '\r';
        }

        return builder.Length <= MAX_LENGTH ? builder.ToString() : builder.ToString(0, MAX_LENGTH);
    }

    private static string FieldCode(DocumentField field, DateTimeOffset renderDate) => field.Kind switch
    {
        FieldKind.PAGE_NUMBER => "&P",
        // &N is the page count.
        FieldKind.TOTAL_PAGES => "&N",
        FieldKind.RENDER_DATE => Escape(FieldResolver.Format(field, new FieldContext(1, 1, renderDate))),
        _ => string.Empty
    };

    private static string SectionCode(Paragraph paragraph)
    {
        foreach (IElement child in paragraph.Children)
        {
            TextAlignment? alignment = child switch
            {
                Text text => text.Style?.Alignment,
                TextLink link => link.Style?.Alignment,
                DocumentField field => field.Style?.Alignment,
                _ => null
            };

            if (alignment is not null)
                return alignment.Value switch
                {
                    TextAlignment.CENTER => "&C",
                    TextAlignment.RIGHT => "&R",
                    _ => "&L"
                };
        }

        return "&L";
    }

    /// <summary>
    /// "A&amp;B" becomes "A&amp;&amp;B", so a literal ampersand is not read as a code.
    /// </summary>
    private static string Escape(string value) => value.Replace("&", "&&");
}

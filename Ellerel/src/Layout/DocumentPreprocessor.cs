/*
 * Produces a restyled copy of a document before layout, with the default text style and default
 * paragraph style layered under paragraphs, text runs, links, fields, footnotes and table cells
 * found in sections, page bands, tables, lists and rows. ApplyDefaultTextStyle is the entry point.
 * It sends each element through ResolveElement, which hands paragraphs, tables, lists and rows to
 * their own resolvers, and these recurse into nested lists and nested tables. Element kinds that
 * are not matched pass through unchanged. Each changed level is a record copy made with a
 * with-expression, and two predicate helpers let the whole pass be skipped when there is nothing
 * to apply.
 */
using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// Applies the <see cref="Document.DefaultTextStyle"/> as a fallback before measuring/laying out
/// document elements. The document and its elements are copied rather than changed in place.
/// <para>Also applies <see cref="Document.DefaultParagraphStyle"/> as a fallback to every paragraph's
/// own <see cref="ParagraphStyle"/>.</para>
/// </summary>
internal static class DocumentPreprocessor
{
    /// <summary>
    /// Returns the input instance itself when the early check finds nothing to apply; otherwise it
    /// returns a new document whose elements and header and footer bands have been resolved.
    /// </summary>
    internal static Document ApplyDefaultTextStyle(Document document)
    {
        var defaultStyle = document.DefaultTextStyle;
        var defaultParagraphStyle = document.DefaultParagraphStyle;
        // Copying is skipped only when there is no default of either kind, no table among the
        // top-level or band elements carries a cell text style, and no footnote appears in the
        // body elements. A cell style or a footnote still needs resolving without document
        // defaults, because the cell style becomes its content's fallback and a footnote marker
        // must be made superscript.
        if (defaultStyle is null && defaultParagraphStyle is null
            && !AnyCellHasTextStyle(document)
            && !AnyFootnote(document))
            return document;

        // The document's top-level elements are rebuilt from the restyled sections.
        if (document.Sections.Count > 0)
        {
            // Each section keeps its other properties; its elements and its four bands are
            // resolved with the same document-level defaults.
            var sections = document.Sections
                .Select(section =>
                {
                    var copy = section with
                    {
                        Elements = [.. section.Elements.Select(element => ResolveElement(element, defaultStyle, defaultParagraphStyle))],
                        Header = ResolveBand(section.Header, defaultStyle, defaultParagraphStyle),
                        Footer = ResolveBand(section.Footer, defaultStyle, defaultParagraphStyle),
                        FirstPageHeader = ResolveBand(section.FirstPageHeader, defaultStyle, defaultParagraphStyle),
                        FirstPageFooter = ResolveBand(section.FirstPageFooter, defaultStyle, defaultParagraphStyle)
                    };
                    return copy;
                })
                .ToArray();
            IReadOnlyList<Section> sectionList = [.. sections];

            // Elements held directly on the document are dropped here. The result's Elements are
            // exactly the sections' elements in order, so two sections holding 2 and 3 elements
            // yield 5 elements.
            var elements = new List<IElement>();
            elements.AddRange(sectionList.SelectMany(s => s.Elements));
            return document with
            {
                Elements = [.. elements],
                Sections = sectionList,
                PageHeader = ResolveBand(document.PageHeader, defaultStyle, defaultParagraphStyle),
                PageFooter = ResolveBand(document.PageFooter, defaultStyle, defaultParagraphStyle),
                FirstPageHeader = ResolveBand(document.FirstPageHeader, defaultStyle, defaultParagraphStyle),
                FirstPageFooter = ResolveBand(document.FirstPageFooter, defaultStyle, defaultParagraphStyle)
            };
        }

        // Without sections, the document's own element list and its four bands are resolved
        // instead.
        return document with
        {
            Elements = document.Elements.Select(element => ResolveElement(element, defaultStyle, defaultParagraphStyle)).ToArray(),
            PageHeader = ResolveBand(document.PageHeader, defaultStyle, defaultParagraphStyle),
            PageFooter = ResolveBand(document.PageFooter, defaultStyle, defaultParagraphStyle),
            FirstPageHeader = ResolveBand(document.FirstPageHeader, defaultStyle, defaultParagraphStyle),
            FirstPageFooter = ResolveBand(document.FirstPageFooter, defaultStyle, defaultParagraphStyle),
        };
    }

    /// <summary>
    /// Resolved per-element defaults for a page-header/page-footer band: the fallback text style is
    /// applied to each of the band's elements while the band itself is copied.
    /// </summary>
    private static PageBand? ResolveBand(PageBand? band, TextStyle? defaultStyle, ParagraphStyle? defaultParagraphStyle)
        => band is null
            ? null
            : band with { Children = [.. band.Children.Select(element => ResolveElement(element, defaultStyle, defaultParagraphStyle))] };

    private static bool AnyCellHasTextStyle(Document document)
    {
        // Gathers the body elements and the children of the document's four bands, then the four
        // bands of every section. Only these elements themselves are tested, so a table is found
        // here only when it sits directly in one of these lists.
        var topLevel = document.Elements
            .Concat(document.PageHeader?.Children ?? Array.Empty<IElement>())
            .Concat(document.PageFooter?.Children ?? Array.Empty<IElement>())
            .Concat(document.FirstPageHeader?.Children ?? Array.Empty<IElement>())
            .Concat(document.FirstPageFooter?.Children ?? Array.Empty<IElement>());
        var all = topLevel.Concat(document.Sections
            .SelectMany(s => (s.Header?.Children ?? Array.Empty<IElement>())
               .Concat(s.Footer?.Children ?? Array.Empty<IElement>())
               .Concat(s.FirstPageHeader?.Children ?? Array.Empty<IElement>())
               .Concat(s.FirstPageFooter?.Children ?? Array.Empty<IElement>())));

        return all.Any(element => element is Table table && HasCellTextStyle(table));
    }

    /// <summary>
    /// Searches only the body elements and everything beneath them, not the page bands or section
    /// bands.
    /// </summary>
    private static bool AnyFootnote(Document document)
        => document.Elements.Any(element =>
            element is Footnote || Descendants(element).Any(e => e is Footnote));

    // Walks the whole element tree, including table and list content.
    private static IEnumerable<IElement> Descendants(IElement element)
    {
        // Walks in pre-order, yielding each child before its own descendants. A footnote inside a
        // table cell is therefore reached through the table, then the row, then the cell.
        foreach (var child in ElementWalk.ChildrenOf(element))
        {
            yield return child;
            foreach (var nested in Descendants(child))
                yield return nested;
        }
    }

    /// <summary>
    /// Any cell with its own text style counts, including a cell at any depth of nested tables.
    /// </summary>
    private static bool HasCellTextStyle(Table table)
        => table.Rows.Any(row => row.Cells.Any(cell =>
            cell.TextStyle is not null || (cell.NestedTable is { } nested && HasCellTextStyle(nested))));

    /// <summary>
    /// A row item's content paragraph is resolved like any other paragraph; element kinds not
    /// matched here come back as the same instance.
    /// </summary>
    private static IElement ResolveElement(IElement element, TextStyle? defaultStyle, ParagraphStyle? defaultParagraphStyle)
        => element switch
        {
            Paragraph paragraph => ResolveParagraph(paragraph, defaultStyle, defaultParagraphStyle),
            Table table => ResolveTable(table, defaultStyle, defaultParagraphStyle),
            DocList list => ResolveList(list, defaultStyle, defaultParagraphStyle),
            DocRow row => row with
            {
                Items = row.Items
                    .Select(item => item with { Content = ResolveParagraph(item.Content, defaultStyle, defaultParagraphStyle) })
                    .ToArray()
            },
            _ => element,
        };

    /// <summary>
    /// Recurses into each item's nested list so every level gets the same defaults; an item without
    /// a nested list keeps null.
    /// </summary>
    private static DocList ResolveList(DocList list, TextStyle? defaultStyle, ParagraphStyle? defaultParagraphStyle)
        => list with
        {
            Items = list.Items
                .Select(item => item with
                {
                    Content = ResolveParagraph(item.Content, defaultStyle, defaultParagraphStyle),
                    Children = item.Children is { } child ? ResolveList(child, defaultStyle, defaultParagraphStyle) : null,
                })
                .ToArray()
        };

    private static Paragraph ResolveParagraph(Paragraph paragraph, TextStyle? fallback, ParagraphStyle? paragraphFallback)
    {
        // The style is merged first so that the paragraph-style fallback also applies on the fast
        // path below.
        var style = ParagraphStyle.Merge(paragraph.Style, paragraphFallback);
        var hasFootnote = paragraph.Children.Any(c => c is Footnote);
        if (fallback is null && !hasFootnote)
        {
            // A copy is made only when Merge returns a different instance, so an unchanged
            // paragraph keeps its identity.
            if (!ReferenceEquals(style, paragraph.Style))
                return paragraph with { Style = style };
            return paragraph;
        }

        // A direct footnote child forces this path even with no text fallback, so its marker is
        // still superscripted. A marker whose merge yields null starts from TextStyle.Default.
        // Footnote content is resolved with a null paragraph fallback, so the default paragraph
        // style does not reach it.
        return paragraph with
        {
            Style = style,
            Children =
            [
                .. paragraph.Children.Select(child => (IElement)(child switch
                {
                    Text text => text with { Style = TextStyle.Merge(text.Style, fallback) },
                    TextLink link => link with { Style = TextStyle.Merge(link.Style, fallback) },
                    // The fixed field's glyph style layers over the paragraph fallback, same as text.
                    DocumentField field => field with { Style = TextStyle.Merge(field.Style, fallback) },
                    // The marker takes the fallback as well and is then made superscript;
                    // the footnote content gets the fallback text style only.
                    Footnote footnote => footnote with
                    {
                        MarkerStyle = (TextStyle.Merge(footnote.MarkerStyle, fallback)
                            ?? TextStyle.Default).Superscript(),
                        Content = ResolveParagraph(footnote.Content, fallback, null),
                    },
                    _ => child,
                }))
            ]
        };
    }

    /// <summary>
    /// Nested tables are resolved with the document defaults, not with the enclosing cell's style.
    /// </summary>
    private static Table ResolveTable(Table table, TextStyle? defaultStyle, ParagraphStyle? defaultParagraphStyle)
        => table with
        {
            Rows = table.Rows.Select(row => row with
            {
                Cells = row.Cells.Select(cell =>
                {
                    // The cell's own style, merged with the document default, is stored on the
                    // cell and also used as the text fallback for the cell's content paragraph.
                    var style = TextStyle.Merge(cell.TextStyle, defaultStyle);
                    return cell with
                    {
                        TextStyle = style,
                        Content = ResolveParagraph(cell.Content, style, defaultParagraphStyle),
                        NestedTable = cell.NestedTable is { } nested ? ResolveTable(nested, defaultStyle, defaultParagraphStyle) : null,
                    };
                }).ToArray(),
            }).ToArray(),
        };
}

/*
 * Builds the tree sent to the companion, with one node per element reached, each holding a kind, a
 * short label, optional search text and a captured source location. Ids come from one shared
 * reference-keyed dictionary, so numbering is preorder from 1, and 0 is kept for the document
 * root. The same map is returned for callers that need element ids. Top-level order is page
 * header, body elements, page footer, first-page header, first-page footer.
 */
using Ellerel.CompanionProtocol;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Companion;

internal static class ElementTreeBuilder
{
    /// <summary>
    /// Labels longer than this are cut to one character less plus an ellipsis, so they never exceed
    /// it.
    /// </summary>
    private const int MAX_LABEL_LENGTH = 60;

    public static (TreeNodeDto Root, Dictionary<IElement, int> Ids) Build(Document document)
    {
        // Reference equality keeps two equal-valued elements as separate nodes; the same instance
        // reached twice makes Dictionary.Add throw.
        var ids = new Dictionary<IElement, int>(ReferenceEqualityComparer.Instance);
        var children = new List<TreeNodeDto>();

        if (document.PageHeader is { } header)
        {
            children.Add(BuildNode(header, ids, "PageHeader"));
        }

        foreach (var element in document.Elements)
        {
            children.Add(BuildNode(element, ids));
        }

        if (document.PageFooter is { } footer)
        {
            children.Add(BuildNode(footer, ids, "PageFooter"));
        }
        if (document.FirstPageHeader is { } firstHeader)
        {
            children.Add(BuildNode(firstHeader, ids, "FirstPageHeader"));
        }
        if (document.FirstPageFooter is { } firstFooter)
        {
            children.Add(BuildNode(firstFooter, ids, "FirstPageFooter"));
        }

        var root = new TreeNodeDto(
            Id: 0,
            Kind: "Document",
            Label: document.Metadata?.Title ?? "Document",
            SourceFile: null,
            SourceLine: null,
            SearchText: null,
            Children: children);
        return (root, ids);
    }

    private static TreeNodeDto BuildNode(
        IElement element,
        Dictionary<IElement, int> ids,
        string? kindOverride = null)
    {
        // The id is taken before the children are visited, so a parent always gets a lower id than
        // its descendants; e.g. a first header with two leaf children gets 1, and its children get
        // 2 and 3.
        var id = ids.Count + 1;
        ids.Add(element, id);

        var location = SourceCapture.Find(element);
        // Kind defaults to the runtime type name; the override only renames the header and footer
        // slots.
        return new TreeNodeDto(
            Id: id,
            Kind: kindOverride ?? element.GetType().Name,
            Label: LabelFor(element),
            SourceFile: location?.File,
            SourceLine: location?.Line,
            SearchText: SearchTextFor(element),
            Children: ChildrenOf(element).Select(child => BuildNode(child, ids)).ToArray());
    }

    /// <summary>
    /// Only text and links carry search text; a link's text and URL are joined with a space.
    /// </summary>
    private static string? SearchTextFor(IElement element) => element switch
    {
        Text text => text.Content,
        TextLink link => link.Content + " " + link.Url,
        _ => null
    };

    internal static IEnumerable<IElement> ChildrenOf(IElement element) => ElementWalk.ChildrenOf(element);

    /// <summary>
    /// Types not listed get an empty label, and counts and sizes here use the current culture,
    /// unlike the issue messages; e.g. a fixed row item of 120.5 shows "Fixed (120.5 pt)".
    /// </summary>
    private static string LabelFor(IElement element) => element switch
    {
        Text text => Truncate(text.Content),
        TextLink link => Truncate(link.Content) + " → " + link.Url,
        Paragraph paragraph => Truncate(FirstText(paragraph)),
        Table table => $"{table.Columns.Count} columns, {table.Rows.Count} rows",
        TableRow row => row.Kind switch
        {
            RowKind.HEADER => "Header row",
            RowKind.FOOTER => "Footer row",
            _ => "Row"
        },
        TableCell cell => Truncate(FirstText(cell.Content)),
        DocRow docRow => $"{docRow.Items.Count} items",
        DocRowItem item => item.Sizing == DocRowItemSizing.FIXED
            ? $"Fixed ({item.Value:0.#} pt)"
            : $"Relative (weight {item.Value:0.#})",
        DocList list => $"{list.Kind} ({list.Items.Count} items)",
        ListItem listItem => Truncate(FirstText(listItem.Content)),
        Image image => $"{image.Data.Length:N0} bytes, {image.Fit}",
        VectorGraphic vector => $"SVG {vector.IntrinsicWidth:0.#}×{vector.IntrinsicHeight:0.#}, {vector.Data.Length:N0} bytes, {(vector.Scene is null ? "raster" : "vector")}",
        HorizontalLine => "Horizontal line",
        PageBreak => "Page break",
        DocumentField field => field.Kind switch
        {
            FieldKind.PAGE_NUMBER => "Page number",
            FieldKind.TOTAL_PAGES => "Total pages",
            FieldKind.RENDER_DATE => "Render date",
            _ => "Field"
        },
        Footnote footnote => "Footnote: " + Truncate(FirstText(footnote.Content)),
        _ => string.Empty
    };

    /// <summary>
    /// Looks only at direct children and prefers any Text over any TextLink, whatever their order;
    /// a paragraph with neither yields an empty string.
    /// </summary>
    private static string FirstText(Paragraph paragraph) =>
        paragraph.Children.OfType<Text>().FirstOrDefault()?.Content
        ?? paragraph.Children.OfType<TextLink>().FirstOrDefault()?.Content
        ?? string.Empty;

    /// <summary>
    /// e.g. a 75-character string keeps 59 characters plus "…", 60 in all.
    /// </summary>
    private static string Truncate(string value) =>
        value.Length <= MAX_LABEL_LENGTH ? value : value[..(MAX_LABEL_LENGTH - 1)] + "…";
}

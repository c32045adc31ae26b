using System;
using System.Globalization;
using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>Per-render values a fixed field can display.</summary>
internal readonly record struct FieldContext(
    int PageNumber,
    int TotalPages,
    DateTimeOffset RenderDate);

/// <summary>Formats fields against one render context, optionally with a page number recorded
/// per field.</summary>
internal sealed class FieldFormatter
{
    /// <summary>
    /// The context is only read in Format; a per-field page number is applied to a copy through the
    /// with expression.
    /// </summary>
    private FieldContext _context;
    /// <summary>
    /// Keys are compared with the field type's own equality; with no match, the shared context's
    /// page number is used.
    /// </summary>
    private readonly IReadOnlyDictionary<DocumentField, int>? _pageNumberByField;

    public FieldFormatter(FieldContext context,
        IReadOnlyDictionary<DocumentField, int>? pageNumberByField = null)
    {
        _context = context;
        _pageNumberByField = pageNumberByField;
    }

    /// <summary>Formats a field: a <see cref="FieldKind.PAGE_NUMBER"/> field with a recorded page
    /// shows that page; every other field shows the shared context.</summary>
    public string Format(DocumentField field)
        => FieldResolver.Format(
            field,
            _pageNumberByField is { } pageNumbers && field.Kind == FieldKind.PAGE_NUMBER
                && pageNumbers.TryGetValue(field, out var pageNumber)
                    ? _context with { PageNumber = pageNumber }
                    : _context);
}

/// <summary>Finds fields in document content and formats them.</summary>
internal static class FieldResolver
{
    public const string DEFAULT_DATE_FORMAT = "yyyy-MM-dd";

    public static bool ContainsFields(Paragraph? paragraph)
        => paragraph is not null && paragraph.Children.Any(child => child is DocumentField);

    public static bool ContainsFields(PageBand? band)
        => band is not null && band.Children.Any(ContainsFieldsDeep);

    /// <summary>
    /// Only body elements are searched; header and footer bands are checked through the PageBand
    /// overload.
    /// </summary>
    public static bool ContainsBodyFields(Document document)
        => document.Elements.Any(ContainsFieldsDeep);

    /// <remarks>Footnotes are not searched for fields.</remarks>
    private static bool ContainsFieldsDeep(IElement element)
        => element switch
        {
            DocumentField => true,
            Footnote => false,
            _ => ElementWalk.ChildrenOf(element).Any(ContainsFieldsDeep),
        };

    /// <summary>
    /// The invariant culture keeps numbers and dates the same on every machine; with the default
    /// format a date prints like 2024-03-05.
    /// </summary>
    public static string Format(DocumentField field, FieldContext context)
        => field.Kind switch
        {
            FieldKind.PAGE_NUMBER => context.PageNumber.ToString(CultureInfo.InvariantCulture),
            FieldKind.TOTAL_PAGES => context.TotalPages.ToString(CultureInfo.InvariantCulture),
            FieldKind.RENDER_DATE => context.RenderDate.ToString(field.DateFormat ?? DEFAULT_DATE_FORMAT,
                CultureInfo.InvariantCulture),
            _ => throw new NotSupportedException($"Unknown field kind '{field.Kind}'."),
        };

    /// <summary>
    /// With no metadata or no creation date, the current local time is used, so output changes from
    /// one render to the next.
    /// </summary>
    public static DateTimeOffset ResolveRenderDate(DocumentMetadata? metadata)
        => metadata?.CreationDate ?? DateTimeOffset.Now;
}

using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace Ellerel.Core;

/// <summary>
/// Fluent builder for <see cref="Document"/>.
/// </summary>
public sealed class DocumentBuilder : BlockContainerBuilder<DocumentBuilder>
{
private PageSize? _pageSize;
private PageOrientation? _orientation;
private Thickness _margin;
private PageBand? _pageHeader;
private PageBand? _pageFooter;
private PageBand? _firstPageHeader;
private PageBand? _firstPageFooter;
private TextStyle? _defaultTextStyle;
private ParagraphStyle? _defaultParagraphStyle;
private DocumentMetadata? _metadata;
private float? _minRowHeight;
private Watermark? _watermark;
private PageBackground? _pageBackground;
private string? _hyphenationLanguage;

/// <summary>
/// Enables automatic hyphenation during line breaking for the given language. Hyphen
/// points come from the embedded pattern sets in <see cref="Ellerel.Layout.Hyphenator"/>.
/// </summary>
/// <exception cref="ArgumentException">No patterns are embedded for the language.</exception>
public DocumentBuilder Hyphenation(string language)
{
// The support check runs on the untrimmed value, but the trimmed value is stored below.
if (!Ellerel.Layout.Hyphenator.IsSupported(language))
{
throw new ArgumentException(
$"No hyphenation patterns are embedded for language '{language}'. " +
$"Supported languages: {string.Join(", ", Ellerel.Layout.Hyphenator.SupportedLanguages)}.",
nameof(language));
}

// Only trimmed names reach the document, so " de " is stored as "de" if the check accepts it.
_hyphenationLanguage = language.Trim();
return this;
}

/// <summary>
/// Sets document metadata.
/// </summary>
/// <param name="metadata">Document metadata.</param>
/// <returns>This builder.</returns>
public DocumentBuilder Metadata(DocumentMetadata metadata)
{
ArgumentNullException.ThrowIfNull(metadata);
_metadata = metadata;
return this;
}

/// <summary>
/// Sets the document page size.
/// </summary>
/// <param name="pageSize">Page size.</param>
/// <returns>This builder.</returns>
public DocumentBuilder PageSize(PageSize pageSize)
{
ArgumentNullException.ThrowIfNull(pageSize);
_pageSize = pageSize;
return this;
}

/// <summary>
/// Sets the paper orientation of the document.
/// </summary>
/// <param name="orientation">The orientation of the document.</param>
/// <returns>This builder.</returns>
public DocumentBuilder Orientation(PageOrientation orientation)
{
_orientation = orientation;
return this;
}

/// <summary>
/// Sets the page margins to the given sides. Replaces any previously configured
/// margins.
/// </summary>
/// <param name="margin">The new page margins.</param>
/// <returns>This builder.</returns>
public DocumentBuilder Margin(Thickness margin)
{
_margin = margin;
return this;
}

/// <summary>
/// Sets a uniform page margin on all sides. Replaces any previously configured
/// margins.
/// </summary>
/// <param name="all">The uniform page margin.</param>
/// <returns>This builder.</returns>
public DocumentBuilder Margin(float all)
{
_margin = new Thickness(all);
return this;
}

/// <summary>
/// Sets the document-wide minimum table row height.
/// </summary>
/// <param name="minRowHeight">New minimum row height.</param>
/// <returns>This builder.</returns>
/// <exception cref="ArgumentOutOfRangeException"><paramref name="minRowHeight"/> is not positive.</exception>
public DocumentBuilder MinRowHeight(float minRowHeight)
{
// Zero and negative heights are rejected; NaN passes this comparison and is stored as given.
if (minRowHeight <= 0)
{
throw new ArgumentOutOfRangeException(nameof(minRowHeight), minRowHeight, "Minimum row height must be greater than zero.");
}

_minRowHeight = minRowHeight;
return this;
}

/// <summary>
/// Sets the default text style inherited by paragraphs and table cells.
/// </summary>
/// <param name="style">Default element-level text style.</param>
/// <returns>This builder.</returns>
public DocumentBuilder DefaultTextStyle(TextStyle style)
{
ArgumentNullException.ThrowIfNull(style);
_defaultTextStyle = style;
return this;
}

/// <summary>
/// Sets the default paragraph style.
/// </summary>
/// <param name="style">Default paragraph style.</param>
/// <returns>This builder.</returns>
public DocumentBuilder DefaultParagraphStyle(ParagraphStyle style)
{
ArgumentNullException.ThrowIfNull(style);
_defaultParagraphStyle = style;
return this;
}

/// <summary>
/// Registers a custom font with its regular data and optional bold, italic and
/// bold-italic variants. Re-registering a name replaces its variant set.
/// </summary>
public DocumentBuilder RegisterFont(string name, byte[] regular, byte[]? bold = null, byte[]? italic = null, byte[]? boldItalic = null)
{
ArgumentNullException.ThrowIfNull(name);
ArgumentNullException.ThrowIfNull(regular);
// Replacing the whole entry drops any weight cuts previously added through RegisterFontVariant for
// this name.
_customFonts[name] = new CustomFontVariants(regular, bold, italic, boldItalic);
return this;
}

/// <summary>
/// Registers an additional named weight cut (e.g. Light, Medium, SemiBold, Black)
/// of a font for true per-run switching. The family name keys like any other
/// registered font. Passing <paramref name="italic"/> registers the "Italic" cut at
/// the same weight.
/// </summary>
public DocumentBuilder RegisterFontVariant(string name, FontWeight weight, byte[] data, byte[]? italic = null)
{
ArgumentNullException.ThrowIfNull(name);
ArgumentNullException.ThrowIfNull(data);
CustomFontVariants variants;
// Name lookup ignores case, so "Inter" and "inter" share one variant set.
if (!_customFonts.TryGetValue(name, out var existing))
{
// With no prior registration, the weight cut's data also becomes the regular face, so the family
// always has a regular entry.
variants = new CustomFontVariants(data, null, null, null);
}
else
{
variants = existing;
}

// Copies the existing weight map rather than mutating it, so a CustomFontVariants that was already
// handed out does not change.
var weightVariants = new Dictionary<(FontWeight, bool), byte[]>(variants.WeightVariants)
{
// A second call with the same weight overwrites the upright cut for that weight.
[(weight, false)] = data
};
// When no italic is given, an italic cut registered earlier at this weight is kept.
if (italic is not null)
{
weightVariants[(weight, true)] = italic;
}

// The bold, italic and bold-italic slots of an existing registration carry over unchanged.
_customFonts[name] = variants with { WeightVariants = weightVariants };
return this;
}

/// <summary>
/// Configures the document page header.
/// </summary>
/// <param name="configure">Header block setup.</param>
/// <returns>This builder.</returns>
public DocumentBuilder Header(Action<HeaderFooterBuilder> configure, [CallerFilePath] string? sourceFile = null, [CallerLineNumber] int sourceLine = 0)
{
_pageHeader = BuildBand(configure, sourceFile, sourceLine);
return this;
}

/// <summary>
/// Configures the document page footer.
/// </summary>
/// <param name="configure">Footer block setup.</param>
/// <returns>This builder.</returns>
public DocumentBuilder Footer(Action<HeaderFooterBuilder> configure, [CallerFilePath] string? sourceFile = null, [CallerLineNumber] int sourceLine = 0)
{
_pageFooter = BuildBand(configure, sourceFile, sourceLine);
return this;
}

/// <summary>
/// Configures the first-page header override, replacing <see cref="Header"/> on the
/// first page.
/// </summary>
/// <param name="configure">Header block setup.</param>
/// <returns>This builder.</returns>
public DocumentBuilder FirstPageHeader(Action<HeaderFooterBuilder> configure, [CallerFilePath] string? sourceFile = null, [CallerLineNumber] int sourceLine = 0)
{
_firstPageHeader = BuildBand(configure, sourceFile, sourceLine);
return this;
}

/// <summary>
/// Configures the first-page footer override, replacing <see cref="Footer"/> on the
/// first page.
/// </summary>
/// <param name="configure">Footer block setup.</param>
/// <returns>This builder.</returns>
public DocumentBuilder FirstPageFooter(Action<HeaderFooterBuilder> configure, [CallerFilePath] string? sourceFile = null, [CallerLineNumber] int sourceLine = 0)
{
_firstPageFooter = BuildBand(configure, sourceFile, sourceLine);
return this;
}

/// <summary>
/// Configures the document watermark.
/// </summary>
/// <param name="configure">Watermark setup.</param>
/// <returns>This builder.</returns>
public DocumentBuilder Watermark(Action<WatermarkBuilder> configure, [CallerFilePath] string? sourceFile = null, [CallerLineNumber] int sourceLine = 0)
{
ArgumentNullException.ThrowIfNull(configure);
var builder = new WatermarkBuilder();
configure(builder);
var watermark = builder.Build();
// Registration happens after Build so the built watermark instance is the one linked to the call
// site.
SourceCapture.Register(watermark, sourceFile, sourceLine);
_watermark = watermark;
return this;
}

/// <summary>
/// Configures the background painted behind every page's content.
/// </summary>
/// <param name="configure">Page background setup.</param>
/// <returns>This builder.</returns>
public DocumentBuilder PageBackground(Action<PageBackgroundBuilder> configure)
{
// Unlike Watermark, no source location is registered for the page background.
ArgumentNullException.ThrowIfNull(configure);
var builder = new PageBackgroundBuilder();
configure(builder);
_pageBackground = builder.Build();
return this;
}

private readonly List<Section> _sections = new();

/// <summary>
/// Adds an explicit <see cref="Section"/>. Elements added outside any section
/// before a call here constitute an implicit section of their own. Requires the
/// document page size (<see cref="PageSize"/>) or an explicit page size on every section.
/// </summary>
public DocumentBuilder Section(Action<SectionBuilder> configure)
{
ArgumentNullException.ThrowIfNull(configure);
// Elements added outside a section (before the first Section(...)) form their own
// implicit section so they aren't silently dropped or merged into the first one.
FlushImplicitSection();
var builder = new SectionBuilder();
configure(builder);
_sections.Add(builder.Build());
return this;
}

private readonly Dictionary<string, CustomFontVariants> _customFonts = new(StringComparer.OrdinalIgnoreCase);

private void FlushImplicitSection()
{
// With no loose elements, no empty implicit section is created.
if (_elements.Count == 0) return;
_sections.Add(new Section(_elements.ToArray()));
_elements.Clear();
}

internal Document Build()
{
// With no explicit section, loose elements go straight into Document.Elements and Sections stays
// empty; the page-size rule below does not apply.
if (_sections.Count == 0)
{
// The builder's font dictionary is handed over directly, so later registrations on this builder
// are visible through the built document.
return new Document(_elements.ToArray(), _metadata, _pageSize, _margin, _pageHeader, _pageFooter, _defaultTextStyle, _firstPageHeader, _firstPageFooter, _defaultParagraphStyle, _minRowHeight)
{
CustomFonts = _customFonts,
Watermark = _watermark,
PageBackground = _pageBackground,
Orientation = _orientation,
HyphenationLanguage = _hyphenationLanguage
};
}

// Elements added after the last Section call form a trailing implicit section, keeping them in
// order.
FlushImplicitSection();
// Implicit sections carry no page size, so any loose content requires the document page size.
if (_pageSize is null && _sections.Any(s => s.PageSize is null))
{
throw new InvalidOperationException(
"Sections require a page size: set DocumentBuilder.PageSize(...) or a PageSize on every section.");
}

// Sections are snapshotted so later builder calls do not alter this document's section list.
var secs = _sections.ToArray();
var all = new List<IElement>();
// Elements is the flattened concatenation of every section's elements in section order, such as
// two sections of 3 and 2 elements giving 5.
all.AddRange(secs.SelectMany(s => s.Elements));
return new Document(new ReadOnlyCollection<IElement>(all), _metadata, _pageSize, _margin, _pageHeader, _pageFooter, _defaultTextStyle, _firstPageHeader, _firstPageFooter, _defaultParagraphStyle, _minRowHeight)
{
CustomFonts = _customFonts,
Watermark = _watermark,
PageBackground = _pageBackground,
Orientation = _orientation,
HyphenationLanguage = _hyphenationLanguage,
Sections = secs
};
}
}

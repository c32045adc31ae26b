/*
 * Defines the diagnostics the tool can report and a static catalog that holds one instance of
 * each. Every DiagnosticInfo pairs an ID and a title; layout diagnostics also carry the name of a
 * LayoutIssueKind member. ForIssueKind maps a layout issue kind back to its diagnostic by scanning
 * All, and HelpLink turns an ID into a link to its documentation entry. All state is static
 * readonly and is built once, when the catalog class is first used.
 */
namespace Ellerel.Diagnostics;

/// <summary>
/// Identifies a Ellerel diagnostic. <see cref="Id"/> is the identifier suppressed with
/// <c>#pragma warning disable PAPY101</c> or <c>&lt;NoWarn&gt;PAPY101&lt;/NoWarn&gt;</c>.
/// </summary>
internal sealed class DiagnosticInfo
{
    /// <summary>
    /// The issueKind argument is left null for compile-time diagnostics; only the layout
    /// diagnostics pass it.
    /// </summary>
    public DiagnosticInfo(string id,
        string title,
        string? issueKind = null)
    {
        Id = id;
        Title = title;
        IssueKind = issueKind;
    }

    public string Id { get; }

    public string Title { get; }

    /// <summary>
    /// When set, this diagnostic reports the layout problem of that kind.
    /// Null on the compile-time diagnostics.
    /// </summary>
    public string? IssueKind { get; }

    /// <summary>
    /// This is recomputed on each read from the catalog's base address, so it stays in step with
    /// the ID.
    /// </summary>
    public string HelpLink => DiagnosticCatalog.HelpLink(Id);
}

/// <summary>
/// Every Ellerel diagnostic.
/// </summary>
internal static class DiagnosticCatalog
{
    /// <summary>Where every diagnostic is documented. The fragment is the lower-cased ID.</summary>
    private const string HELP_BASE = "https://docs.example/docs/reference/diagnostics/";

    /// <summary>
    /// The ID is lower-cased with the invariant culture so the result does not depend on the
    /// current locale; for example, "PAPY203" gives the fragment "#papy203".
    /// </summary>
    public static string HelpLink(string id)
        => HELP_BASE + "#" + id.ToLowerInvariant();

    /// <summary>
    /// This is a linear scan in the declaration order of All that returns the first match, or null
    /// when no catalog entry carries that kind.
    /// </summary>
    public static DiagnosticInfo? ForIssueKind(string kind)
    {
        foreach (DiagnosticInfo c in All)
        {
            // String equality here is ordinal and case-sensitive, so "textoverflow" would not
            // match "TextOverflow".
            if (c.IssueKind == kind) return c;
        }

        return null;
    }

    public const string ATTACHMENT_STANDARD_ID = "PAPY101";
    public const string WATERMARK_OPTIONS_ID = "PAPY102";
    public const string BLOCK_SEQUENCE_ID = "PAPY103";
    public const string LITERAL_ARGUMENT_RANGE_ID = "PAPY104";
    public const string RENDER_OPTION_FORMAT_ID = "PAPY105";
    public const string UNREGISTERED_FONT_FAMILY_ID = "PAPY106";
    public const string ENCRYPTION_STANDARD_ID = "PAPY107";

    // The compile-time diagnostics.
    public static readonly DiagnosticInfo AttachmentStandard = new(ATTACHMENT_STANDARD_ID, "PDF attachments require PdfStandard.PDF_A3");

    public static readonly DiagnosticInfo WatermarkOptions = new(WATERMARK_OPTIONS_ID, "Watermark options are contradictory");

    public static readonly DiagnosticInfo BlockSequence = new(BLOCK_SEQUENCE_ID, "Call modifies a block that is not there");

    public static readonly DiagnosticInfo LiteralArgumentRange = new(LITERAL_ARGUMENT_RANGE_ID, "Argument is outside the range Ellerel accepts");

    public static readonly DiagnosticInfo RenderOptionFormat = new(RENDER_OPTION_FORMAT_ID, "PdfRenderOptions passed to a non-PDF format");

    public static readonly DiagnosticInfo UnregisteredFontFamily = new(UNREGISTERED_FONT_FAMILY_ID, "Font family was never registered");

    public static readonly DiagnosticInfo EncryptionStandard = new(ENCRYPTION_STANDARD_ID, "PDF encryption requires PdfStandard.PDF20");

    // The layout diagnostics. They carry the layout issue kind.
    public static readonly DiagnosticInfo TextOverflow = new(
        "PAPY201",
        "Text overflows its container",
        nameof(LayoutIssueKind.TextOverflow));

    /// <summary>
    /// IssueKind comes from nameof, so it equals the enum member name, for example
    /// "HorizontalOverflow", and is updated if that member is renamed.
    /// </summary>
    public static readonly DiagnosticInfo HorizontalOverflow = new(
        "PAPY202",
        "Content is wider than the space available",
        nameof(LayoutIssueKind.HorizontalOverflow));

    public static readonly DiagnosticInfo ElementTooTall = new(
        "PAPY203",
        "Element is taller than one page",
        nameof(LayoutIssueKind.ElementTooTall));

    public static readonly DiagnosticInfo PageBreakClipping = new(
        "PAPY204",
        "Element is clipped by a page break",
        nameof(LayoutIssueKind.PageBreakClipping));

    /// <summary>
    /// Static initializers run in textual order, so All must stay below every field it lists or it
    /// would capture nulls.
    /// </summary>
    public static readonly DiagnosticInfo[] All =
    [
        AttachmentStandard,
        WatermarkOptions,
        BlockSequence,
        LiteralArgumentRange,
        RenderOptionFormat,
        UnregisteredFontFamily,
        EncryptionStandard,

        TextOverflow,
        HorizontalOverflow,
        ElementTooTall,
        PageBreakClipping
    ];
}

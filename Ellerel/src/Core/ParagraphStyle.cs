namespace Ellerel.Core;

/// <summary>
/// Inheritable paragraph properties.
/// </summary>
/// <param name="SpacingBefore">Blank space before a block, in PDF points.</param>
/// <param name="SpacingAfter">Blank space after a block, in PDF points.</param>
/// <param name="LineSpacing">Line height multiplier.</param>
/// <param name="IndentLeft">Left content inset, in PDF points.</param>
/// <param name="IndentRight">Right content inset, in PDF points.</param>
/// <param name="IndentFirstLine">Additional first-line inset, in PDF points.</param>
/// <param name="BackgroundColor">Paragraph background fill.</param>
/// <param name="Direction">Inline text direction.</param>
public sealed record ParagraphStyle(
    float? SpacingBefore = null,
    float? SpacingAfter = null,
    float? LineSpacing = null,
    float? IndentLeft = null,
    float? IndentRight = null,
    float? IndentFirstLine = null,
    Color? BackgroundColor = null,
    TextDirection? Direction = null
) {
    /// <summary>Default paragraph style with no properties set.</summary>
    /// <returns>Default paragraph style as a <see cref="ParagraphStyle"/> value.</returns>
    public static ParagraphStyle Default { get; } = new();

    /// <summary>
    /// Return a paragraph style with a point-based space before.
    /// </summary>
    /// <returns>Paragraph style with updated vertical spacing.</returns>
    public ParagraphStyle WithSpacingBefore(float points) => this with { SpacingBefore = points };

    /// <summary>
    /// Return a paragraph style with a point-based space after.
    /// </summary>
    /// <returns>Paragraph style with updated vertical spacing.</returns>
    public ParagraphStyle WithSpacingAfter(float points) => this with { SpacingAfter = points };

    /// <summary>Return a paragraph style with a line spacing multiplier.</summary>
    /// <returns>Paragraph style with updated line spacing.</returns>
    public ParagraphStyle WithLineSpacing(float multiple) => this with { LineSpacing = multiple };

    /// <summary>Return a paragraph style with a point-based left indent.</summary>
    /// <returns>Paragraph style with updated indentation.</returns>
    public ParagraphStyle WithIndentLeft(float points) => this with { IndentLeft = points };

    /// <summary>Return a paragraph style with a point-based right indent.</summary>
    /// <returns>Paragraph style with updated indentation.</returns>
    public ParagraphStyle WithIndentRight(float points) => this with { IndentRight = points };

    /// <summary>Return a paragraph style with a point-based first-line indent.</summary>
    /// <returns>Paragraph style with updated indentation.</returns>
    public ParagraphStyle WithIndentFirstLine(float points) => this with { IndentFirstLine = points };

    /// <summary>Return paragraph style with background color.</summary>
    public ParagraphStyle WithBackgroundColor(Color color) => this with { BackgroundColor = color };

    /// <summary>Return paragraph style with text direction.</summary>
    public ParagraphStyle WithDirection(TextDirection direction) => this with { Direction = direction };

    /// <summary>
    /// Overlay non-null inherited properties onto this value.
    /// </summary>
    /// <returns>Merged paragraph style with local overrides applied.</returns>
    public ParagraphStyle Merge(ParagraphStyle? fallback)
    => fallback is null
        ? this
        : new ParagraphStyle(
            SpacingBefore ?? fallback.SpacingBefore,
            SpacingAfter ?? fallback.SpacingAfter,
            LineSpacing ?? fallback.LineSpacing,
            IndentLeft ?? fallback.IndentLeft,
            IndentRight ?? fallback.IndentRight,
            IndentFirstLine ?? fallback.IndentFirstLine,
            BackgroundColor ?? fallback.BackgroundColor,
            Direction ?? fallback.Direction
        );

    /// <summary>
    /// Create effective paragraph style by overlaying primary over fallback.
    /// </summary>
    /// <returns>Merged paragraph style with primary overrides applied.</returns>
    public static ParagraphStyle Merge(ParagraphStyle? primary, ParagraphStyle? fallback)
    => primary?.Merge(fallback) ?? fallback;
}

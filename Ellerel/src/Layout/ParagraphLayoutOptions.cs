namespace Ellerel.Layout;

using Ellerel.Core;

/// <summary>
/// Paragraph-scoped layout settings after applying the resolved paragraph style.
/// </summary>
internal readonly record struct ParagraphLayoutOptions(
    float SpacingBefore,
    float SpacingAfter,
    float IndentLeft,
    float IndentRight,
    float IndentFirstLine,
    float? LineSpacing)
{
    /// <summary>
    /// Builds layout options from a resolved paragraph style record, substituting zero for any
    /// absent spacing and indent values.
    /// </summary>
    /// <exception cref="ArgumentException">A supplied line-spacing multiplier must be positive.</exception>
    public static ParagraphLayoutOptions From(ParagraphStyle? style)
    {
        // A null style yields all-zero spacing and indents with no line-spacing override.
        if (style is null)
        {
            return default;
        }

        // Only a supplied non-positive multiplier is rejected; null passes and leaves line spacing
        // unset.
        if (style.LineSpacing is <= 0F)
        {
            throw new ArgumentException(
                $"{nameof(ParagraphStyle)}.{nameof(ParagraphStyle.LineSpacing)} must be positive, but was {style.LineSpacing}.");
        }

        // Negative spacing and indents are clamped to zero, so later layout never sees a negative
        // offset.
        return new ParagraphLayoutOptions(
            SpacingBefore: Math.Max(0F, style.SpacingBefore ?? 0F),
            SpacingAfter: Math.Max(0F, style.SpacingAfter ?? 0F),
            IndentLeft: Math.Max(0F, style.IndentLeft ?? 0F),
            IndentRight: Math.Max(0F, style.IndentRight ?? 0F),
            IndentFirstLine: Math.Max(0F, style.IndentFirstLine ?? 0F),
            LineSpacing: style.LineSpacing);
    }

    /// <summary>
    /// Additional vertical advance after a line's own extent, relative to a neutral 1.2
    /// line-height ratio.
    /// </summary>
    public float ExtraLeading(float lineHeight) =>
        LineSpacing is { } spacing ? lineHeight * (spacing / 1.2F - 1F) : 0F;
}

namespace Ellerel.Core;

/// <summary>Visual configuration for a table cell.</summary>
/// <remarks>
/// Every field is nullable; a null field is left unset. Immutable; share one instance across any number of cells.
/// </remarks>
public sealed record CellStyle(
    Thickness? Padding = null,
    CellBorder? Border = null,
    Color? BackgroundColor = null,
    TextAlignment? HorizontalAlignment = null,
    Core.VerticalAlignment? VerticalAlignment = null)
{
    /// <summary>
    /// Each With method returns a changed copy and leaves this instance as it was, which is why one
    /// style can be shared across cells.
    /// </summary>
    public CellStyle WithPadding(Thickness padding) => this with { Padding = padding };

    public CellStyle WithBorder(CellBorder border) => this with { Border = border };

    public CellStyle WithBackgroundColor(Color color) => this with { BackgroundColor = color };

    public CellStyle WithHorizontalAlignment(TextAlignment alignment) => this with { HorizontalAlignment = alignment };

    public CellStyle WithVerticalAlignment(Core.VerticalAlignment alignment) => this with { VerticalAlignment = alignment };

    /// <summary>A style with every field unset.</summary>
    public static CellStyle Default { get; } = new();
}

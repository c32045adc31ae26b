namespace Ellerel.Core;

/// <summary>
/// Inline element that a backend replaces with live page information: the current
/// page number, the total page count, or the rendering date.
/// Usable inside headers/footers (<see cref="PageBand.Elements"/>), content, table cells,
/// and list items like any other element.
/// </summary>
public sealed record DocumentField(
FieldKind Kind,
TextStyle? Style = null,
bool Inline = true,
string? DateFormat = null) : IElement
{
/// <summary>Optional style for the generated text.</summary>
public TextStyle? Style { get; init; } = Style;

/// <summary><see langword="true"/> keeps the field inline with surrounding sibling content.</summary>
public bool Inline { get; init; } = Inline;

/// <summary>Optional format pattern for <see cref="FieldKind.Date"/>.</summary>
public string? DateFormat { get; init; } = DateFormat;
}

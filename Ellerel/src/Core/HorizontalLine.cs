namespace Ellerel.Core;

/// <summary>
/// Draws a thin horizontal rule to separate content. Carries no text. Width defaults to the full content
/// width; alignment and line style match <see cref="Paragraph"/>.
/// </summary>
public sealed record HorizontalLine(
    float Thickness = 1f,
    Color? Color = null,
    float? Width = null,
    TextAlignment? Alignment = null,
    LineStyle Style = LineStyle.SOLID,
    KeepOptions? Keep = null,
    OutlineHeading? Heading = null
) : IElement, IKeepAware, IOutlineAware;

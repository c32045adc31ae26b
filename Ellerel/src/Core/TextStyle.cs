namespace Ellerel.Core;

/// <summary>
/// Text formatting attributes that a <see cref="TextRun"/> may override.
/// Every property is nullable: <c>null</c> means "inherit from the enclosing
/// style". Resolve against an inheritance chain with <see cref="Merge"/>.
/// </summary>
public sealed record TextStyle(
    float? FontSize = null,
    FontWeight? FontWeight = null,
    bool? Italic = null,
    bool? Underline = null,
    Color? Color = null,
    TextAlignment? Alignment = null,
    string? FontFamily = null,
    bool? Strikethrough = null,
    TextScript? Script = null,
    float? LetterSpacing = null)
{
    /// <summary>The empty style: every property is left unset.</summary>
    public static TextStyle Default { get; } = new();

    /// <summary>Returns a copy with the font size overridden.</summary>
    public TextStyle WithFontSize(float points) => this with { FontSize = points };

    /// <summary>Returns a copy with the font weight overridden.</summary>
    public TextStyle WithFontWeight(FontWeight weight) => this with { FontWeight = weight };

    /// <summary>Returns a copy rendered bold.</summary>
    public TextStyle Bold() => WithFontWeight(Ellerel.Core.FontWeight.BOLD);

    /// <summary>Returns a copy with italics toggled.</summary>
    public TextStyle WithItalic(bool value = true) => this with { Italic = value };

    /// <summary>Returns a copy with underlining toggled.</summary>
    public TextStyle WithUnderline(bool value = true) => this with { Underline = value };

    /// <summary>Returns a copy with strikethrough toggled.</summary>
    public TextStyle WithStrikethrough(bool value = true) => this with { Strikethrough = value };

    /// <summary>Returns a copy with the text color overridden.</summary>
    public TextStyle WithColor(Color color) => this with { Color = color };

    /// <summary>Returns a copy with the horizontal alignment overridden.</summary>
    public TextStyle WithAlignment(TextAlignment alignment) => this with { Alignment = alignment };

    /// <summary>Returns a copy aligned LEFT.</summary>
    public TextStyle AlignLeft() => WithAlignment(TextAlignment.LEFT);

    /// <summary>Returns a copy aligned CENTER.</summary>
    public TextStyle AlignCenter() => WithAlignment(TextAlignment.CENTER);

    /// <summary>Returns a copy aligned RIGHT.</summary>
    public TextStyle AlignRight() => WithAlignment(TextAlignment.RIGHT);

    /// <summary>Returns a copy aligned JUSTIFY (stretches lines to both margins).</summary>
    public TextStyle AlignJustify() => WithAlignment(TextAlignment.JUSTIFY);

    /// <summary>Returns a copy with the font family overridden.</summary>
    public TextStyle WithFontFamily(string family) => this with { FontFamily = family };

    /// <summary>Returns a copy with the script position overridden.</summary>
    public TextStyle WithScript(TextScript script) => this with { Script = script };

    /// <summary>Returns a copy rendered as superscript.</summary>
    public TextStyle Superscript() => WithScript(TextScript.SUPERSCRIPT);

    /// <summary>Returns a copy rendered as subscript.</summary>
    public TextStyle Subscript() => WithScript(TextScript.SUBSCRIPT);

    /// <summary>Returns a copy with extra/reduced character spacing (PDF Tc).</summary>
    public TextStyle WithLetterSpacing(float points) => this with { LetterSpacing = points };

    /// <summary>
    /// Merges this style over <paramref name="fallback"/>: any property this
    /// style leaves <c>null</c> falls back to the corresponding property of
    /// <paramref name="fallback"/>. A <c>null</c> fallback returns this style.
    /// </summary>
    public TextStyle Merge(TextStyle fallback) => fallback is null ? this : new TextStyle(
        FontSize ?? fallback.FontSize,
        FontWeight ?? fallback.FontWeight,
        Italic ?? fallback.Italic,
        Underline ?? fallback.Underline,
        Color ?? fallback.Color,
        Alignment ?? fallback.Alignment,
        FontFamily ?? fallback.FontFamily,
        Strikethrough ?? fallback.Strikethrough,
        Script ?? fallback.Script,
        LetterSpacing ?? fallback.LetterSpacing);

    /// <summary>
    /// Resolves a possibly-<c>null</c> <paramref name="primary"/> override against
    /// a fallback, short-circuiting when there is no override at all.
    /// </summary>
    public static TextStyle Merge(TextStyle? primary, TextStyle fallback) =>
        primary is null ? fallback : primary.Merge(fallback);
}

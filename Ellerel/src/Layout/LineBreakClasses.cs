namespace Ellerel.Layout;

/// <summary>The character classes line breaking consults: breakable whitespace, CJK, and kinsoku punctuation.</summary>
/// <remarks>
/// Line breaking operates on single-rune classes (CJK ideograph or not,
/// forbidden-at-line-start punctuation or not).
/// </remarks>
internal static class LineBreakClasses
{
    /// <summary>
    /// <c>U+00AD SOFT HYPHEN</c> - a significant, <em>conditional</em> break.
    /// </summary>
    /// <remarks>
    /// It disappears unless a line is broken there, and then prints a visible hyphen. Whether it counts
    /// as inter-character breaking is the author's call (spec 03.10.3) - putting one in is them making it.
    /// </remarks>
    public const char SOFT_HYPHEN = '\u00AD';

    /// <summary>
    /// <c>U+200B ZERO WIDTH SPACE</c> - a significant, <em>unconditional</em> break, and the only invisible
    /// one (spec 03.10.4): it prints nothing at all.
    /// </summary>
    public const char ZERO_WIDTH_SPACE = '\u200B';

    // Kinsoku shori-adjacent: punctuation that must not open a line.
    // Kept deliberately small.
    private const string FORBIDDEN_AT_LINE_START = "、。，．：；！？々〻ゝゞヽヾーぁぃぅぇぉっゃゅょゎゕゖァィゥェォッャュョヮヵヶ）」』】〉》〕］｝〙〗’”・…‥｡｣､･ｰﾞﾟ";
    /// <summary>
    /// Opening brackets and quotes: a break right after one would leave it stranded at a line end.
    /// </summary>
    private const string FORBIDDEN_AT_LINE_END = "（「『【〈《〔［｛〘〖‘“｟｢";

    /// <summary>Whether this whitespace character is significant for line breaking (NBSP and the figure/narrow NBSPs are not).</summary>
    public static bool IsBreakableWhitespace(char c) =>
        char.IsWhiteSpace(c) && c is not ('\u00A0' or '\u2007' or '\u202F');

    /// <summary>Whether this rune is a breakable whitespace character to stretch for justified alignment (NBSP and the figure/narrow NBSPs excluded).</summary>
    public static bool IsStretchableSpace(System.Text.Rune rune) =>
        rune.IsBmp && IsBreakableWhitespace((char)rune.Value);

    /// <summary>Whether this rune is a CJK ideograph (any extension plane), kana or Hangul - the ranges a break may always fall after.</summary>
    public static bool IsCjk(System.Text.Rune rune) =>
        rune.Value is >= 0x2E80 and <= 0x303F // CJK radicals, Kangxi radicals, CJK symbols and punctuation
            or >= 0x3040 and <= 0x30FF // Hiragana, katakana
            or >= 0x31F0 and <= 0x31FF // Katakana phonetic extensions
            or >= 0x3400 and <= 0x4DBF // CJK Extension A
            or >= 0x4E00 and <= 0x9FFF // CJK
            or >= 0xAC00 and <= 0xD7AF // Hangul
            or >= 0xF900 and <= 0xFAFF // CJK Compat
            or >= 0xFF00 and <= 0xFFEF // Halfwidth/fullwidth forms
            or >= 0x20000 and <= 0x3FFFD; // Supplementary and tertiary ideographic planes

    /// <summary>Whether this BMP rune must not open a line (kinsoku shori closing punctuation).</summary>
    public static bool ForbiddenAtLineStart(System.Text.Rune rune) =>
        rune.IsBmp && FORBIDDEN_AT_LINE_START.Contains((char)rune.Value);

    /// <summary>Whether this BMP rune must not close a line (kinsoku shori opening punctuation).</summary>
    public static bool ForbiddenAtLineEnd(System.Text.Rune rune) =>
        rune.IsBmp && FORBIDDEN_AT_LINE_END.Contains((char)rune.Value);
}

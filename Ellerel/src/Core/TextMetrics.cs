namespace Ellerel.Core;

/// <summary>
/// Shared superscript / subscript metric helpers. A superscript / subscript run is the
/// base font size scaled to 65%, raised / dropped from the baseline by a fraction of the FULL
/// font size.
/// </summary>
internal static class TextMetrics
{
    public const float SCRIPT_SIZE_SCALE = 0.65f;
    /// <summary>
    /// The rise and drop are fractions of the unscaled size, so 20 rises 6.6 or drops 3.
    /// </summary>
    public const float SUPERSCRIPT_RISE = 0.33f;
    public const float SUBSCRIPT_DROP = 0.15f;

    /// <summary>Effective glyph pixel size for a run: the resolved size, 65%-scaled when scripted.</summary>
    public static float EffectiveFontSize(TextStyle? style, float defaultSize)
    {
        // An explicit FontSize wins over defaultSize, even when the style has no script.
        var size = style?.FontSize ?? defaultSize;
        // Both SUPERSCRIPT and SUBSCRIPT shrink the run to 65% of the resolved size, e.g. 20
        // becomes 13; any other script value keeps the full size.
        return style?.Script is TextScript.SUPERSCRIPT or TextScript.SUBSCRIPT
            ? size * SCRIPT_SIZE_SCALE
            : size;
    }

    /// <summary>
    /// Signed vertical offset of a run, in pixels — rise positive (superscript), drop
    /// negative (subscript), zero otherwise. The offset is a fraction of the full
    /// (un-scaled) font size.
    /// </summary>
    public static float BaselineRise(TextStyle? style, float defaultSize) =>
        style?.Script switch
        {
            TextScript.SUPERSCRIPT => (style.FontSize ?? defaultSize) * SUPERSCRIPT_RISE,
            TextScript.SUBSCRIPT => -((style.FontSize ?? defaultSize) * SUBSCRIPT_DROP),
            _ => 0f,
        };
}

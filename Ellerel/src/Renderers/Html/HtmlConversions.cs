using System.Globalization;
using Ellerel.Core;
using Ellerel.Fonts.Shared;

namespace Ellerel.Renderers.Html;

/// <summary>
/// Pure value-to-CSS conversion helpers shared by the HTML document-IR
/// serializer (<see cref="HtmlIrSerializer"/>). No state, no allocation
/// beyond the incoming values — each one is independently unit-testable
/// without an <see cref="HtmlRenderer"/> in the loop.
/// </summary>
internal static class HtmlConversions
{
    /// <summary>
    /// The builtin-family font stack used when the IR's
    /// <c>TextStyle.FontFamily</c> is null or empty.
    /// </summary>
    public static readonly string DefaultFontStack = FontDefaults.HtmlStack(BuiltinFamily.SANS);

    /// <summary>
    /// Points → CSS length with explicit unit (<c>12.5pt</c>). A HTML
    /// viewer zooms the whole document with its own device-pixel ratio,
    /// so emitting absolute <c>pt</c> lets the reader's zoom factor in
    /// rather than hard-coding a pixel value at authoring time.
    /// </summary>
    public static string Length(float points)
    {
        return Number(points) + "pt";
    }

    /// <summary>
    /// Deterministic round-trip-safe number formatter for CSS. Snaps
    /// magnitudes below 0.005 to zero (no visible difference at any
    /// realistic zoom, and avoids emitting <c>0.001pt</c> noise from
    /// text-metric rounding) and formats invariant-culture so a DE/FR/ES
    /// machine's <c>,</c>-decimal habit can't corrupt the emitted CSS.
    /// </summary>
    public static string Number(float value)
    {
        if (MathF.Abs(value) < 0.005f)
        {
            value = 0f;
        }
        // "0.###" keeps at most three decimals, so 12.5 becomes "12.5". Snapping tiny values to
        // zero first keeps a value such as -0.001 from printing as "-0".
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// CSS <c>#RRGGBB</c> for opaque colours, <c>rgba(r,g,b,a)</c> for
    /// translucent ones (alpha normalised to 0–1), so highlight-marker
    /// transparency is preserved.
    /// </summary>
    public static string Css(Color color)
    {
        if (color.Alpha != 255)
        {
            // For example, alpha 128 becomes 128 / 255 ≈ 0.502.
            return $"rgba({color.Red},{color.Green},{color.Blue},{Number(color.Alpha / 255f)})";
        }
        return $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";
    }

    /// <summary>Always <c>#RRGGBB</c>, for contexts that must not emit alpha (tspan fills, mainly).</summary>
    public static string CssOpaque(Color color)
    {
        return $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";
    }

    /// <summary>
    /// Maps an IR gradient angle to CSS <c>linear-gradient(Ndeg)</c>
    /// degrees as <c>90 − angle</c>, normalised to the range [0, 360).
    /// </summary>
    public static float GradientAngle(float angle)
    {
        // C# % keeps the sign of the dividend, so 360 is added before the second modulo to keep
        // the result non-negative. For example, angle 180 gives -90, which normalises to 270;
        // angle 0 gives 90.
        return ((90f - angle) % 360f + 360f) % 360f;
    }

    /// <summary>
    /// IR <see cref="TextAlignment"/> → CSS <c>text-align</c> keyword.
    /// Returns <c>null</c> for unset (no inline override) and value
    /// combos CSS has no keyword for.
    /// </summary>
    public static string? TextAlign(TextAlignment? alignment)
    {
        return alignment switch
        {
            TextAlignment.LEFT => "left",
            TextAlignment.CENTER => "center",
            TextAlignment.RIGHT => "right",
            TextAlignment.JUSTIFY => "justify",
            _ => null,
        };
    }

    /// <summary>IR <see cref="LineStyle"/> → CSS <c>border-style</c> keyword (<c>solid</c>/<c>dashed</c>/<c>dotted</c>).</summary>
    public static string BorderStyle(LineStyle style)
    {
        return style switch
        {
            LineStyle.DASHED => "dashed",
            LineStyle.DOTTED => "dotted",
            _ => "solid",
        };
    }

    /// <summary>
    /// IR <see cref="VerticalAlignment"/> → CSS <c>vertical-align</c>
    /// keyword. <c>MIDDLE</c>/<c>TOP</c>/<c>BOTTOM</c> map directly;
    /// <c>null</c> (unset) and any other value return <c>null</c>.
    /// </summary>
    public static string? VerticalAlign(VerticalAlignment? alignment)
    {
        return alignment switch
        {
            VerticalAlignment.TOP => "top",
            VerticalAlignment.MIDDLE => "middle",
            VerticalAlignment.BOTTOM => "bottom",
            _ => null,
        };
    }

    /// <summary>
    /// IR list → CSS <c>list-style-type</c> value. Bulleted lists yield
    /// their bullet text as a quoted CSS string followed by a space (or
    /// <c>null</c> when there is no bullet text); ordered lists yield the
    /// keyword for their <see cref="ListNumberFormat"/>. <c>null</c> →
    /// omit the declaration entirely and let the UA default through.
    /// </summary>
    public static string? ListStyleType(DocList list)
    {
        if (list.Kind == ListKind.UNORDERED)
        {
            // The trailing space inside the quotes separates the marker from the item text.
            return string.IsNullOrEmpty(list.Bullet)
                ? null
                : "\"" + HtmlEscape.CssString(list.Bullet) + " \"";
        }

        // Formats not listed here, including plain decimal, return null, so no list-style-type is
        // emitted.
        return list.Format switch
        {
            ListNumberFormat.LOWER_ALPHA => "lower-alpha",
            ListNumberFormat.UPPER_ALPHA => "upper-alpha",
            ListNumberFormat.LOWER_ROMAN => "lower-roman",
            ListNumberFormat.UPPER_ROMAN => "upper-roman",
            _ => null,
        };
    }

    /// <summary>
    /// Wraps the family name in CSS string quotes (it's a string value,
    /// never an identifier) and appends the classified builtin fallback
    /// chain so resolution never hard-depends on the exact family name
    /// matching an installed font. A null/empty family returns
    /// <see cref="DefaultFontStack"/> instead.
    /// </summary>
    public static string FontFamily(string? family)
    {
        if (string.IsNullOrEmpty(family))
        {
            return DefaultFontStack;
        }
        // The family name is escaped so that quotes or backslashes in it cannot end the CSS string
        // early.
        return "\"" + HtmlEscape.CssString(family) + "\"," + FontDefaults.HtmlStack(FontDefaults.Classify(family));
    }
}

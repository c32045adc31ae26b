using System.Globalization;
using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>
/// Renders the text prefix for a list item — a bullet glyph followed by a
/// space (<c>"• "</c>) or an ordinal like <c>"3. "</c> — given the list descriptor
/// and the item's zero-based index within the list.
/// </summary>
/// <remarks>
/// <para>Bullets use the configured glyph, or <see cref="DEFAULT_BULLET"/> when none
/// is given. Ordinals honour <see cref="DocList.Format"/>
/// (<see cref="ListNumberFormat.DECIMAL"/>, alphabetic, Roman, or the lower-case
/// variants): index <c>0</c> with start <c>1</c> is <c>"1. "</c>, index <c>2</c> with
/// start <c>5</c> is <c>"7. "</c>. Alphabetic sequences wrap past Z the same way
/// spreadsheet columns do (27 → <c>"AA"</c>).</para>
/// </remarks>
internal static class ListPrefixFormatter
{
    public const string DEFAULT_BULLET = "•";

    /// <summary>
    /// Default indent width for list items.
    /// </summary>
    public const float DEFAULT_INDENT_WIDTH = 24f;

    public static string Format(DocList list, int index)
    {
        if (list.Kind == ListKind.UNORDERED)
        {
            // A null glyph falls back to the default bullet; the trailing space always separates
            // the prefix from the item text.
            return $"{list.Bullet ?? DEFAULT_BULLET} ";
        }

        // Start defaults to 1, so index 2 with no start gives 3; with start 5 it gives 7.
        int value = (list.Start ?? 1) + index;
        string body = (list.Format ?? ListNumberFormat.DECIMAL) switch
        {
            ListNumberFormat.LOWER_ALPHA => ToAlpha(value, true),
            ListNumberFormat.UPPER_ALPHA => ToAlpha(value, false),
            ListNumberFormat.LOWER_ROMAN => ToRoman(value, true),
            ListNumberFormat.UPPER_ROMAN => ToRoman(value, false),
            _ => value.ToString(CultureInfo.InvariantCulture)
        };
        return $"{body}. ";
    }

    private static string ToAlpha(int number, bool lowercase)
    {
        // Zero and negatives, reachable when Start is zero or negative, have no letter form and
        // print as plain digits.
        if (number <= 0)
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        var sb = new System.Text.StringBuilder();
        int remaining = number;
        while (remaining > 0)
        {
            // Shifting to zero-based before taking the remainder gives bijective base 26, so 26
            // maps to "Z" and 27 to "AA" rather than a letter pair with a zero digit.
            remaining -= 1;
            sb.Insert(0, (char)((lowercase ? 'a' : 'A') + (remaining % 26)));
            remaining /= 26;
        }

        return sb.ToString();
    }

    private static string ToRoman(int number, bool lowercase)
    {
        // Values outside 1..3999 have no form in this table without a bar notation, so they fall
        // back to decimal digits.
        if (number <= 0 || number > 3999)
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        // Subtractive pairs such as 900 and 4 sit between their neighbours in descending order, so
        // the greedy loop emits 1994 as "MCMXCIV".
        var table = new[]
        {
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"),
            (100, "C"), (90, "XC"), (50, "L"), (40, "XL"),
            (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
        };

        var sb = new System.Text.StringBuilder();
        int remaining = number;
        foreach ((int value, string symbol) in table)
        {
            while (remaining >= value)
            {
                sb.Append(symbol);
                remaining -= value;
            }
        }

        string text = sb.ToString();
        // Lowering the finished text keeps one table for both cases.
        return lowercase ? text.ToLowerInvariant() : text;
    }
}

using System.Globalization;

namespace Ellerel.Core;

/// <summary>
/// A colour stored as its <c>#AARRGGBB</c> hex value: an eight-digit hexadecimal number whose top byte is alpha
/// and remaining bytes red, green, and blue respectively.
/// </summary>
public readonly record struct Color(uint Hex)
{
    public byte Alpha => (byte)((Hex >> 24) & 0xFF);
    public byte Red => (byte)((Hex >> 16) & 0xFF);
    public byte Green => (byte)((Hex >> 8) & 0xFF);
    public byte Blue => (byte)(Hex & 0xFF);

    /// <summary>Parses a hexadecimal colour: a leading <c>#</c> is optional, and may repeat.</summary>
    /// <remarks>
    /// Accepts <c>RGB</c>, <c>ARGB</c>, <c>RRGGBB</c>, and <c>AARRGGBB</c> (each optionally after a <c>#</c>, case
    /// insensitive). The three- and four-character forms are shorthand: each hex digit is expanded to an 8-bit
    /// value as the digit repeated, so hex value <c>7</c> becomes <c>77</c>.
    /// </remarks>
    /// <exception cref="FormatException">Thrown when <paramref name="hex"/> is not one of the supported forms.</exception>
    public static Color FromHex(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);

        // TrimStart removes every leading '#', so "##FFF" parses the same as "#FFF"; an empty
        // string, or one that is only '#', ends with length 0 and throws FormatException.
        ReadOnlySpan<char> s = hex.AsSpan().TrimStart('#');
        byte a, r, g, b;
        switch (s.Length)
        {
            // A three-digit form has no alpha digit, so it is treated as fully opaque.
            case 3:
                a = 0xFF;
                r = ExpandNibble(s[0]);
                g = ExpandNibble(s[1]);
                b = ExpandNibble(s[2]);
                break;
            case 4:
                a = ExpandNibble(s[0]);
                r = ExpandNibble(s[1]);
                g = ExpandNibble(s[2]);
                b = ExpandNibble(s[3]);
                break;
            // For example "#336699" gives alpha 0xFF, red 0x33, green 0x66 and blue 0x99.
            case 6:
                a = 0xFF;
                r = ParseByte(s, 0);
                g = ParseByte(s, 2);
                b = ParseByte(s, 4);
                break;
            case 8:
                a = ParseByte(s, 0);
                r = ParseByte(s, 2);
                g = ParseByte(s, 4);
                b = ParseByte(s, 6);
                break;
            default:
                throw new FormatException(
                    $"The value '{hex}' is not a valid hex color. Supported formats: #RGB, #ARGB, #RRGGBB, #AARRGGBB.");
        }
        // An invalid digit throws FormatException from byte.Parse inside the helpers, so a wrong
        // character fails the same way as a wrong length.
        return FromArgb(a, r, g, b);
    }

    /// <summary>An opaque colour from its red, green, and blue components.</summary>
    public static Color FromRgb(byte red, byte green, byte blue) => FromArgb(255, red, green, blue);

    /// <summary>A colour from its alpha, red, green, and blue components.</summary>
    public static Color FromArgb(byte alpha, byte red, byte green, byte blue) =>
        new(((uint)alpha << 24) | ((uint)red << 16) | ((uint)green << 8) | blue);

    /// <summary>A copy of this colour with its alpha channel replaced by the 8-bit value <paramref name="alpha"/>.</summary>
    public Color WithAlpha(byte alpha) => new((Hex & 0x00FFFFFF) | ((uint)alpha << 24));

    /// <summary>Reads as <c>#AARRGGBB</c> when translucent, <c>#RRGGBB</c> otherwise.</summary>
    public override string ToString() =>
        Alpha == 0xFF ? $"#{Red:X2}{Green:X2}{Blue:X2}" : $"#{Alpha:X2}{Red:X2}{Green:X2}{Blue:X2}";

    /// <summary>
    /// A value of 0xFFFFFF or below is taken as RGB with alpha implied opaque, so 0x336699 becomes
    /// 0xFF336699; the cost is that a fully transparent colour cannot be written this way, since
    /// 0x00336699 is the same number.
    /// </summary>
    public static implicit operator Color(uint value) => new(value <= 0xFFFFFF ? value | 0xFF000000u : value);
    public static implicit operator uint(Color color) => color.Hex;

    /// <summary>Parses a colour from its text form, e.g. <c>"#FF8800"</c>.</summary>
    /// <remarks>Delegates to <see cref="FromHex"/>.</remarks>
    public static implicit operator Color(string hex) => FromHex(hex);

    /// <inheritdoc cref="ToString"/>
    public static implicit operator string(Color color) => color.ToString();

    /// <summary>This colour at an alpha given as a fraction from 0 to 1.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="alpha"/> lies outside 0-1.</exception>
    public Color WithAlpha(float alpha)
    {
        if (alpha is < 0f or > 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(alpha), alpha, "Alpha must be between 0 and 1.");
        }

        // The fraction is rounded to the nearest step, so 0.5 gives 128 (127.5 rounded to even),
        // and 0 and 1 map exactly to 0 and 255.
        return WithAlpha((byte)MathF.Round(alpha * 255f));
    }

    /// <summary>
    /// Expands one hex digit to an 8-bit value by repeating it (<c>7</c> → <c>77</c>, yielding
    /// <c>nibble &lt;&lt; 4 | nibble</c>).
    /// </summary>
    private static byte ExpandNibble(char digit)
    {
        var nibble = ParseNibble(digit);
        // For example, digit 'A' gives nibble 10, so (10 << 4) | 10 = 170, which is 0xAA.
        return (byte)((nibble << 4) | nibble);
    }

    /// <summary>Parses the two hex digits starting at <paramref name="start"/> as one 8-bit value.</summary>
    private static byte ParseByte(ReadOnlySpan<char> span, int start) =>
        byte.Parse(span.Slice(start, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);

    /// <summary>Parses a single hex digit.</summary>
    private static byte ParseNibble(char digit) =>
        byte.Parse(stackalloc char[1] { digit }, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
}

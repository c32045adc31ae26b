/*
 * Holds shared colour values as static read-only fields, with grey shades grouped in a nested
 * class.
 */
namespace Ellerel.Core;

/// <summary>Named colours.</summary>
public static class Colors
{
    public static readonly Color Black = Color.FromRgb(0, 0, 0);

    /// <summary>Fully transparent: alpha zero.</summary>
    public static readonly Color Transparent = new(0u);

    public static class Grey
    {
        public static readonly Color Medium = Color.FromRgb(0x9E, 0x9E, 0x9E);
    }
}

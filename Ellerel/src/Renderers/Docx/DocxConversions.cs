using DocumentFormat.OpenXml.Wordprocessing;

namespace Ellerel.Renderers.Docx;

/// <summary>
/// Unit and color mapping between the format's model and OOXML, which expresses
/// every physical length in integral twips and colors as opaque RGB hex.
/// </summary>
internal static class DocxConversions
{
    public const float TWIPS_PER_POINT = 20f;

    /// <remarks>
    /// A dimension below one twip cannot be represented and would otherwise
    /// serialize as zero; it floors to one twip instead.
    /// </remarks>
    public static int ToTwips(this float points)
        => Math.Max(1, (int)MathF.Round(points * TWIPS_PER_POINT));

    /// <summary>
    /// Flattens ARGB to RGB by alpha compositing against white; OOXML colors
    /// carry no alpha.
    /// </summary>
    public static string ToOpaqueHex(this Core.Color color)
    {
        // Fully opaque colours are written directly as two uppercase hex digits per channel.
        if (color.Alpha == 255)
            return $"{color.Red:X2}{color.Green:X2}{color.Blue:X2}";

        float alpha = color.Alpha / 255f;
        // Each channel is blended with white by alpha, e.g. red 255 at alpha 128 keeps red FF and
        // lifts green and blue to about 7F.
        byte Over(byte channel) => (byte)Math.Round(alpha * channel + (1f - alpha) * 255f);

        return $"{Over(color.Red):X2}{Over(color.Green):X2}{Over(color.Blue):X2}";
    }

    public static BorderValues ToBorderValue(this Core.LineStyle style) => style switch
    {
        Core.LineStyle.DASHED => BorderValues.Dashed,
        Core.LineStyle.DOTTED => BorderValues.Dotted,
        _ => BorderValues.Single,
    };
}

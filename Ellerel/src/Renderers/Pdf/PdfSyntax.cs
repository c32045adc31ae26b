using System.IO.Compression;
using System.Text;

namespace Ellerel.Renderers.Pdf;

/// <summary>Primitive syntax encoders shared by the pure-C# PDF renderer.</summary>
internal static class PdfSyntax
{
    /// <summary>
    /// Formats a PDF number using invariant culture, avoiding exponent notation.
    /// </summary>
    public static string FormatNumber(float value) =>
        value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Escapes PDF literal string metacharacters.</summary>
    public static string EscapePdfString(string value) =>
        value.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    /// <summary>Encodes a document string as UTF-16BE hexadecimal with a BOM.</summary>
    public static string EncodePdfTextString(string value) =>
        $"<FEFF{Convert.ToHexStringLower(Encoding.BigEndianUnicode.GetBytes(value))}>";

    /// <summary>Escapes a PDF name token, encoding non-ASCII UTF-8 bytes as hex.</summary>
    public static string EscapePdfName(string value)
    {
        // Capacity is only a starting hint; each non-ASCII char becomes two or more UTF-8 bytes,
        // each escaped as three characters.
        var builder = new StringBuilder(value.Length);
        // Iterating UTF-8 bytes, not chars, so a character like 'é' becomes two escapes, #C3#A9,
        // rather than one code unit.
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            var ch = (char)b;
            // Bytes at or below space, above '~', and PDF delimiters are hex-escaped; '#' must be
            // escaped too since it introduces an escape.
            var needsEscape =
                ch is < '!' or > '~' or '#' or '%' or '(' or ')' or '/' or '<' or '>' or '[' or ']'
                    or '{' or '}';
            if (needsEscape)
                builder.Append('#').Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            else
                builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>Formats a PDF date value.</summary>
    public static string FormatPdfDate(DateTimeOffset date)
    {
        // Offset zero takes "+", so UTC formats as +00'00'.
        var sign = date.Offset < TimeSpan.Zero ? "-" : "+";
        // Duration strips the sign, so -05:30 formats as -05'30' rather than putting a second
        // minus inside the hours.
        var offset = date.Offset.Duration();
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"D:{date:yyyyMMddHHmmss}{sign}{offset:hh}'{offset:mm}'");
    }

    /// <summary>
    /// Compresses data as a PDF FlateDecode (zlib-framed) payload.
    /// </summary>
    public static byte[] DeflateCompress(byte[] data)
    {
        using var output = new MemoryStream();
        // The zlib stream must be disposed before ToArray so it flushes its final block and
        // checksum; leaveOpen keeps the output readable after that.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(data, 0, data.Length);

        return output.ToArray();
    }
}

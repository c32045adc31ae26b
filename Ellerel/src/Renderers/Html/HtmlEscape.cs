using System.Globalization;
using System.Text;

namespace Ellerel.Renderers.Html;

/// <summary>
/// Escaping helpers for every class of untrusted text the renderer emits.
/// </summary>
/// <remarks>
/// Text nodes need only the markup-significant characters escaped. Attribute
/// values additionally escape both quote forms, and URLs must still be
/// rejected when they use a scheme that can execute or embed content once a
/// reader opens the file — HTML escaping alone cannot make
/// <c>javascript:</c> safe.
/// </remarks>
internal static class HtmlEscape
{
    public static string Text(string value) => Encode(value, escapeQuotes: false);

    public static string Attribute(string value) => Encode(value, escapeQuotes: true);

    /// <summary>
    /// Returns the URL for <c>href</c>, or <c>"#"</c> when the scheme is one a
    /// document must never be able to use.
    /// </summary>
    public static string Url(string url)
    {
        // Whitespace and control characters are stripped before the scheme test, so "java script:"
        // or a tab inside the scheme is still caught as "javascript:".
        var probe = new StringBuilder(url.Length);
        foreach (var ch in url)
            if (!char.IsWhiteSpace(ch) && !char.IsControl(ch))
                probe.Append(ch);
        var flat = probe.ToString();

        // Only the stripped probe is tested; the returned value is the original URL trimmed, never
        // the probe.
        foreach (var scheme in new[] { "javascript:", "vbscript:", "data:" })
            if (flat.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                return "#";

        return url.Trim();
    }

    /// <summary>
    /// Escapes a string used as a CSS string value, so a backslash or quote
    /// cannot break the rule.
    /// </summary>
    public static string CssString(string value)
    {
        var builder = new StringBuilder(value.Length + 8);
        foreach (var ch in value)
            switch (ch)
            {
                case '\\' or '"' or '<' or '>' or '&':
                case var c when char.IsControl(c):
                    // CSS hex escapes end at the trailing space, so a following hex digit is not
                    // read as part of the escape, e.g. '"' becomes "\22 ".
                    builder.Append('\\').Append(((int)ch).ToString("x", CultureInfo.InvariantCulture)).Append(' ');
                    break;
                default:
                    builder.Append(ch);
                    break;
            }
        return builder.ToString();
    }

    private static string Encode(string value, bool escapeQuotes)
    {
        var builder = new StringBuilder(value.Length + 16);
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];

            // A valid surrogate pair is written as one numeric reference for the whole code point,
            // e.g. U+1F600 becomes "&#128512;"; a lone surrogate falls through and is escaped on
            // its own.
            if (char.IsHighSurrogate(ch) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                builder.Append("&#")
                       .Append(char.ConvertToUtf32(ch, value[i + 1]).ToString(CultureInfo.InvariantCulture))
                       .Append(';');
                // Skips the low surrogate that was just consumed.
                i++;
                continue;
            }

            switch (ch)
            {
                case '&': builder.Append("&amp;"); continue;
                case '<': builder.Append("&lt;"); continue;
                case '>': builder.Append("&gt;"); continue;
                // Quotes stay literal in text nodes and are escaped only inside attribute values.
                case '"' when escapeQuotes: builder.Append("&quot;"); continue;
                case '\'' when escapeQuotes: builder.Append("&#39;"); continue;
                // Line separators and tabs pass through unescaped.
                case '\n' or '\r' or '\t': builder.Append(ch); continue;
            }

            // Other control characters are dropped rather than escaped.
            if (char.IsControl(ch))
                continue;

            // Everything outside ASCII becomes a decimal reference, so the output stays ASCII
            // whatever the file encoding.
            if (ch > 127)
                builder.Append("&#").Append(((int)ch).ToString(CultureInfo.InvariantCulture)).Append(';');
            else
                builder.Append(ch);
        }
        return builder.ToString();
    }
}

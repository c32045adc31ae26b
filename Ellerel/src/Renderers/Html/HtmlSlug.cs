using System.Globalization;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Html;

/// <summary>
/// Stable element IDs for outline headings.
/// </summary>
internal static class HtmlSlug
{
    // The title is lowercased; every run of characters outside [a-z0-9]
    // becomes a single hyphen, trimmed at both ends, which keeps the ID safe
    // inside a "#frag" link.
    private const string FALLBACK_PREFIX = "h-";

    public static string Make(string title)
    {
        var builder = new System.Text.StringBuilder(title.Length);
        var previousSeparator = false;

        // Letters outside ASCII are dropped, so a non-Latin title collapses to the fallback
        // prefix.
        foreach (var ch in title.ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(ch))
            {
                // A hyphen is added only between kept characters, which trims leading and trailing
                // separators, e.g. " A  b! " becomes "a-b".
                if (previousSeparator && builder.Length > 0)
                    builder.Append('-');
                previousSeparator = false;
                builder.Append(ch);
            }
            else
            {
                previousSeparator = true;
            }
        }
        var slug = builder.ToString();

        // Headings whose text collapses to nothing still need an ID, and an
        // ID must not start with a digit.
        return slug.Length == 0 || char.IsAsciiDigit(slug[0])
            ? FALLBACK_PREFIX + slug
            : slug;
    }

    /// <summary>
    /// Assigns each collected heading its element ID, suffixing repeats so
    /// every ID stays unique within the document.
    /// </summary>
    public static IReadOnlyDictionary<IElement, string> BuildIds(IReadOnlyList<OutlineTarget> headings)
    {
        // Keys compare by reference, so two headings with equal content still get separate IDs.
        var ids = new Dictionary<IElement, string>(ReferenceEqualityComparer.Instance);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var used = new HashSet<string>(StringComparer.Ordinal);

        foreach (var heading in headings)
        {
            var slug = Make(heading.Title);
            var seen = counts.TryGetValue(slug, out var n) ? n + 1 : 1;
            var id = seen == 1 ? slug : $"{slug}-{seen.ToString(CultureInfo.InvariantCulture)}";
            // The loop skips a suffixed ID that is already taken, e.g. a title that itself slugs
            // to "intro-2" followed by a second "intro".
            while (!used.Add(id))
            {
                seen++;
                id = $"{slug}-{seen.ToString(CultureInfo.InvariantCulture)}";
            }
            // Stores the last suffix used, so the next repeat continues from it instead of
            // searching again from 2.
            counts[slug] = seen;
            ids[heading.Element] = id;
        }
        return ids;
    }
}

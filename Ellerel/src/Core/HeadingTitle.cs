namespace Ellerel.Core;

/// <summary>
/// Shared text normalization for heading titles used by both the take-side (outline entry
/// creation at the line-producing primitives) and compose time (matching the reflowed flat
/// line list to collected-layout outline entries, emitting <c>__pdf_dest</c> anchors at
/// rebuilt lines). Both consumers MUST perform exactly the same reduction so reflow splits
/// and styled-fragment tiling cannot desynchronize the title match: runs of whitespace and
/// control characters collapse to a single space, leading/trailing whitespace is dropped,
/// and the result is capped at a bounded length.
/// </summary>
internal static class HeadingTitle
{
    /// <summary>
    /// Bounded title length. A wrap-overflow split right after a heading run can concatenate
    /// more than 512 characters; the cap keeps outline titles and <c>PAGE_DEST</c> metadata
    /// bounded regardless.
    /// </summary>
    private const int MAX_LENGTH = 512;

    public static string Normalize(string value)
    {
        // Capacity is the input length, which the output never exceeds.
        var builder = new System.Text.StringBuilder(value.Length);
        var pendingSeparator = false;
        foreach (var c in value)
        {
            // Whitespace and control characters are dropped; a separator is recorded only when
            // text already precedes them, so leading runs vanish.
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                pendingSeparator = builder.Length > 0;
                continue;
            }

            // The space is written only before the next visible character, so trailing whitespace
            // never reaches the output.
            if (pendingSeparator)
            {
                // A space and a character after 511 would pass the cap, so the title ends there.
                if (builder.Length == MAX_LENGTH - 1)
                    break;
                builder.Append(' ');
                pendingSeparator = false;
            }

            builder.Append(c);
            // The cap counts inserted spaces too; for example a 600-character title ends at
            // exactly 512 characters.
            if (builder.Length == MAX_LENGTH)
            {
                break;
            }
        }

        return builder.ToString();
    }
}

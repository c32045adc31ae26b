using System.Globalization;
using Ellerel.Core;
using Ellerel.Fonts;
using Ellerel.Layout;

namespace Ellerel.Layout;

/// <summary>Layout arithmetic for a <see cref="TableOfContents"/>: one row per entry, measured against the same metrics the renderer
/// later places text with — indent, truncated title, optional leader dots, and a right-aligned page number at the content edge.
///
/// The title's width budget always reserves a number column of <c>RESERVED_DIGITS</c> digits, whatever the entry's actual page number,
/// so <see cref="SubstitutePageNumbers"/> can later replace placeholder numbers with real ones without truncating any title
/// differently:
///
/// <code>contentWidth - indent - Measure("000") - 2 * LEADER_GAP</code></summary>
internal static class TocLayout {
    /// <summary>Fixed-width stand-in for a page number before pagination has run.</summary>
    private const string PLACEHOLDER_NUMBER = "99";

    /// <summary>Minimum number of digits reserved for the page-number column; see the type-level note. Shorter real page numbers keep natural
    /// rendering width and are simply left-padded within the reserved column by their right-alignment.</summary>
    private const int RESERVED_DIGITS = 3;

    /// <summary>Horizontal gap between the end of the truncated title and the first leader dot.</summary>
    private const float LEADER_GAP = 4f;

    private const string ELLIPSIS = "…";
    private const char LEADER_DOT = '.';

    /// <summary>Lays out <paramref name="entries"/> as one row per entry inside an empty <see cref="TableOfContents"/> box.</summary>
    /// <param name="pageNumbers">Per-entry page numbers, or null to use the two-digit placeholder; real numbers can be substituted
    /// afterwards with <see cref="SubstitutePageNumbers"/>.</param>
    public static LayoutBox Layout(TableOfContents toc, IReadOnlyList<OutlineTarget> entries, IReadOnlyList<int>? pageNumbers,
        float y, float contentWidth, TextMeasurer measurer, TextStyle entryStyle) {
        var lineHeight = DocumentLayoutEngine.ComputeLineHeight(entryStyle);
        // Every entry gets exactly one line, so the total height is a plain product. Example: 12
        // entries at a 14-point line height take 168 points.
        var tocHeight = entries.Count * lineHeight;
        var box = new LayoutBox(0f, y, contentWidth, tocHeight, toc);

        for (var index = 0; index < entries.Count; index++) {
            var entryBox = new LayoutBox(0f, y + index * lineHeight, contentWidth, lineHeight, toc);
            BuildEntry(entryBox, toc, entries[index], pageNumbers?[index], contentWidth, lineHeight, measurer, entryStyle);
            box.Children.Add(entryBox);
        }

        return box;
    }

    /// <summary>Replaces every entry row's page number with the real page number, keeping each row's title and indent as laid out and
    /// rebuilding its leader dots from the title's right edge. <paramref name="pageNumbers"/> must be in the same order the entries were
    /// laid out.</summary>
    public static void SubstitutePageNumbers(LayoutBox tocBox, IReadOnlyList<int> pageNumbers, TextMeasurer measurer) {
        if (tocBox.SourceElement is not TableOfContents toc) {
            throw new InvalidOperationException("Not a table-of-contents box.");
        }
        // The numbers are matched to rows by index, so a count mismatch would pair titles with the
        // wrong pages.
        if (tocBox.Children.Count != pageNumbers.Count) {
            throw new InvalidOperationException($"Table-of-contents entry count changed between layout and pagination: {tocBox.Children.Count} boxes, {pageNumbers.Count} page numbers.");
        }

        for (var index = 0; index < tocBox.Children.Count; index++) {
            var entryBox = tocBox.Children[index];
            // Relies on the row layout from BuildEntry: the title is always the first child,
            // followed by optional leader dots and the number.
            var titleBox = entryBox.Children[0];
            var entryStyle = (titleBox.SourceElement as Text)?.Style;
            // Drops the old leader and number but keeps the title, so the title's width and
            // position never change at substitution.
            entryBox.Children.RemoveRange(1, entryBox.Children.Count - 1);
            AppendLeaderAndNumber(entryBox, toc, titleBox.X + titleBox.Width, pageNumbers[index].ToString(CultureInfo.InvariantCulture),
                entryBox.Width, entryBox.Height, measurer, entryStyle);
        }
    }

    private static void BuildEntry(LayoutBox entryBox, TableOfContents toc, OutlineTarget entry, int? pageNumber,
        float contentWidth, float lineHeight, TextMeasurer measurer, TextStyle entryStyle) {
        var numberText = pageNumber?.ToString(CultureInfo.InvariantCulture) ?? PLACEHOLDER_NUMBER;
        var indent = (entry.Level - 1) * toc.IndentPerLevel;
        // The reserved width comes from a fixed string of zeros, not the real number, so titles
        // truncate identically before and after page numbers are substituted.
        var numberWidth = measurer.MeasureLine(new string('0', RESERVED_DIGITS).AsSpan(), entryStyle, TextDirection.AUTO);
        // Clamped at zero for deep indents on a narrow column; the title then shrinks to a lone
        // ellipsis.
        var availableTitleWidth = Math.Max(0f, contentWidth - indent - numberWidth - 2 * LEADER_GAP);
        var title = Truncate(entry.Title, availableTitleWidth, measurer, entryStyle);
        var titleWidth = measurer.MeasureLine(title.AsSpan(), entryStyle, TextDirection.AUTO);

        entryBox.Children.Add(new(indent, entryBox.Y, titleWidth, lineHeight, new Text(title, entryStyle), title,
            new TextFragmentInfo(0f, false, TextDirection.AUTO)));
        AppendLeaderAndNumber(entryBox, toc, indent + titleWidth, numberText, contentWidth, lineHeight, measurer, entryStyle);
    }

    /// <summary>Lays out the optional leader-dot fill plus the right-aligned page-number segment, both pinned to the right content edge
    /// of <paramref name="entryBox"/> regardless of how wide the title turned out to be.</summary>
    private static void AppendLeaderAndNumber(LayoutBox entryBox, TableOfContents toc, float titleRight, string number,
        float contentWidth, float lineHeight, TextMeasurer measurer, TextStyle entryStyle) {
        var numberWidth = measurer.MeasureLine(number.AsSpan(), entryStyle, TextDirection.AUTO);
        // The number is right-aligned to the content edge, so its start depends on its own
        // measured width, not on the reserved column.
        var numberX = contentWidth - numberWidth;

        if (toc.Leader == TocLeader.DOTS) {
            var leaderStart = titleRight + LEADER_GAP;
            var leaderEnd = numberX - LEADER_GAP;
            var dotWidth = measurer.MeasureLine(LEADER_DOT.ToString().AsSpan(), entryStyle, TextDirection.AUTO);
            // Floor keeps the dots inside the gap; a zero dot width would divide by zero, so it
            // yields no dots. A negative gap gives a non-positive count and no dots.
            var dotCount = dotWidth > 0f ? (int)MathF.Floor((leaderEnd - leaderStart) / dotWidth) : 0;
            if (dotCount > 0) {
                var dotsText = new string(LEADER_DOT, dotCount);
                var dotsWidth = dotCount * dotWidth;
                // Dots are pinned right next to the number, so any leftover width less than one
                // dot falls on the title side.
                entryBox.Children.Add(new(numberX - LEADER_GAP - dotsWidth, entryBox.Y, dotsWidth, lineHeight, new Text(dotsText, entryStyle), dotsText,
                    new TextFragmentInfo(0f, false, TextDirection.AUTO)));
            }
        }

        entryBox.Children.Add(new(numberX, entryBox.Y, numberWidth, lineHeight, new Text(number, entryStyle), number,
            new TextFragmentInfo(0f, false, TextDirection.AUTO)));
    }

    /// <summary>Shortens <paramref name="title"/> to fit <paramref name="availableWidth"/>, appending an ellipsis only when truncation
    /// actually happens.</summary>
    private static string Truncate(string title, float availableWidth, TextMeasurer measurer, TextStyle entryStyle) {
        // A title that fits is returned as is, with no ellipsis.
        if (measurer.MeasureLine(title.AsSpan(), entryStyle, TextDirection.AUTO) <= availableWidth) {
            return title;
        }

        var ellipsisWidth = measurer.MeasureLine(ELLIPSIS.AsSpan(), entryStyle, TextDirection.AUTO);
        var length = title.Length;
        // Removes one character at a time from the end until the shortened text plus the ellipsis
        // fits; measurement is repeated for each length.
        while (length > 0) {
            length--;
            if (measurer.MeasureLine(title.AsSpan(0, length), entryStyle, TextDirection.AUTO) + ellipsisWidth <= availableWidth) {
                break;
            }
        }

        // Trailing spaces are trimmed so the ellipsis sits against the last visible character; if
        // nothing fits, only the ellipsis remains.
        return length <= 0 ? ELLIPSIS : title[..length].TrimEnd() + ELLIPSIS;
    }
}

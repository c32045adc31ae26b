using System.Collections.Frozen;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Ellerel.Renderers.Docx;

// Shared machinery for emitting w:outlineLvl and bookmarks onto headings, so Word's
// navigation pane and TOC updates pick the hierarchy up consistently.
internal static class DocxOutlineMarkup
{
    // Bookmark name scheme: "_Ellerel_h<N>" with a 1-based ordinal, so the same name can be
    // reproduced from the element index wherever the heading has to be found again.
    public static string BookmarkName(int ordinal) =>
        "_Ellerel_h" + ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // outlineLvl is 0-based in OOXML; HTML headings run 1..6. We store level-1 so that h1 sits
    // at the top of the outline.
    public static void ApplyOutlineLevel(Paragraph paragraph, int level)
    {
        // Creates paragraph properties when missing so the outline level always has somewhere to
        // go.
        paragraph.ParagraphProperties ??= new ParagraphProperties();
        paragraph.ParagraphProperties.OutlineLevel = new OutlineLevel
        {
            Val = level - 1  // 0-based OOXML value
        };
    }

    // Wraps a heading’s blocks in BookmarkStart/End so the heading’s page number can be
    // resolved later. The name uses the 1-based element ordinal, which is deterministic.
    public static List<OpenXmlElement> Wrap(IReadOnlyList<OpenXmlElement> blocks, int ordinal)
    {
        string name = BookmarkName(ordinal);
        // The bookmark id is the same ordinal as the name, so start and end match and each
        // heading's id is unique as long as ordinals are.
        string id = ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Capacity 2 + blocks.Count covers the start marker, the blocks and the end marker.
        var result = new List<OpenXmlElement>(2 + blocks.Count)
        {
            new BookmarkStart { Id = id, Name = name }
        };
        result.AddRange(blocks);
        result.Add(new BookmarkEnd { Id = id });

        return result;
    }

    // Builds a zero-spacing paragraph that carries only an outline level and the title.
    // Vanish on both the paragraph mark and the run keeps it invisible.
    public static Paragraph BuildMarkerParagraph(string title, int level)
    {
        var paragraph = new Paragraph();
        // Zero spacing, together with vanish, keeps the marker from adding visible height, while
        // its outline level still lists the title in the navigation pane.
        DocxParagraphBuilder.ApplyZeroSpacing(paragraph);
        ApplyOutlineLevel(paragraph, level);
        // The null-forgiving access holds because ApplyOutlineLevel has just made sure the
        // properties exist.
        paragraph.ParagraphProperties!.ParagraphMarkRunProperties = new ParagraphMarkRunProperties(new Vanish());
        // Preserve keeps leading and trailing spaces of the title.
        paragraph.Append(new Run(new RunProperties(new Vanish()), new Text(title) { Space = SpaceProcessingModeValues.Preserve }));
        return paragraph;
    }
}

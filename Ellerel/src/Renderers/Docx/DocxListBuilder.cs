/*
 * Turns laid-out list boxes into Word list paragraphs and the numbering definitions those
 * paragraphs point at. BuildListParagraphs walks item boxes depth-first and emits one paragraph
 * per item, tagged with the caller's numId and its nesting level. BuildNumbering maps each list's
 * numId to an abstract definition. Plain flat lists share abstract id 0 for bullets or 1 for
 * decimal numbers, while every other list gets its own multi-level definition numbered from 2
 * upward. A paragraph's numId only takes effect if the same numId is also a key value passed to
 * BuildNumbering.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Ellerel.Core;
using Ellerel.Layout;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using ListItem = Ellerel.Core.ListItem;

namespace Ellerel.Renderers.Docx;

internal static class DocxListBuilder
{
    public static List<Paragraph> BuildListParagraphs(
        LayoutBox listBox,
        int numId,
        IReadOnlyDictionary<string, string>? hyperlinkRelIds = null,
        IReadOnlyDictionary<IElement, ImageRef>? imageRefs = null,
        int level = 0,
        DateTimeOffset? renderDate = null,
        IReadOnlyDictionary<IElement, int>? footnoteNumbers = null)
    {
        var paragraphs = new List<Paragraph>();

        foreach (var itemBox in listBox.Children)
        {
            // Child boxes whose source is not a ListItem are skipped and produce no paragraph.
            if (itemBox.SourceElement is not ListItem listItem)
                continue;

            paragraphs.Add(DocxParagraphBuilder.BuildParagraph(
                listItem.Content,
                hyperlinkRelIds: hyperlinkRelIds,
                numberingId: numId,
                renderDate: renderDate,
                imageRefs: imageRefs,
                numberingLevel: level,
                footnoteNumbers: footnoteNumbers));

            // Only the first nested list box under an item is followed. Its items come directly
            // after the parent paragraph at level + 1 and keep the same numId, so all levels of
            // one list share a single numbering instance.
            var nested = itemBox.Children.FirstOrDefault(c => c.SourceElement is DocList);
            if (nested is not null)
                paragraphs.AddRange(BuildListParagraphs(nested, numId, hyperlinkRelIds, imageRefs, level + 1, renderDate, footnoteNumbers));
        }

        return paragraphs;
    }

    public static Numbering BuildNumbering(IReadOnlyDictionary<LayoutBox, int> listNumIds)
    {
        // The shared bullet and decimal definitions are emitted only when at least one flat
        // default list of that kind needs them.
        var hasBullet = listNumIds.Keys.Any(b => b.SourceElement is DocList l && l.Kind == ListKind.UNORDERED && IsDefaultFlat(l));
        var hasOrdered = listNumIds.Keys.Any(b => b.SourceElement is DocList l && l.Kind == ListKind.ORDERED && IsDefaultFlat(l));
        var numbering = new Numbering();

        if (hasBullet)
            numbering.Append(BuildAbstractNum(0, NumberFormatValues.Bullet, "•"));

        if (hasOrdered)
            numbering.Append(BuildAbstractNum(1, NumberFormatValues.Decimal, "%1."));

        var customMappings = new List<(int numId, int abstractNumId)>();
        // Ids 0 and 1 are reserved for the shared definitions, so custom definitions start at 2.
        int nextAbsId = 2;

        // Sorting by numId makes abstract ids grow with numId. For example, custom lists with
        // numIds 3 and 5 get abstract ids 2 and 3.
        foreach (var (box, numId) in listNumIds.OrderBy(kvp => kvp.Value))
        {
            // The cast assumes each key box's source is a DocList; any other source throws
            // InvalidCastException.
            var list = (DocList)box.SourceElement!;
            if (IsDefaultFlat(list))
            {
                customMappings.Add((numId, list.Kind == ListKind.ORDERED ? 1 : 0));
                continue;
            }

            var abs = BuildCustomAbstractNum(nextAbsId, list);
            numbering.Append(abs);
            customMappings.Add((numId, nextAbsId));
            nextAbsId++;
        }

        // Num instances are appended only after every abstractNum, matching the element order the
        // numbering schema requires.
        foreach (var (numId, absId) in customMappings)
        {
            numbering.Append(new NumberingInstance(new AbstractNumId { Val = absId })
            {
                NumberID = numId
            });
        }

        return numbering;
    }

    /// <summary>
    /// A list counts as default only when format, start, indent width and bullet are all unset and
    /// no item has a nested list. A null list is never default.
    /// </summary>
    private static bool IsDefaultFlat(DocList? list)
    {
        return list is not null
            && list.Format is null
            && list.Start is null
            && list.IndentWidth is null
            && list.Bullet is null
            && list.Items.All(item => item.Children is null);
    }

    private static AbstractNum BuildCustomAbstractNum(int abstractNumId, DocList root)
    {
        var configs = new List<DocList>();
        CollectLevelConfigs(root, 0, configs);

        var abstractNum = new AbstractNum(
            new MultiLevelType
            {
                Val = configs.Count > 1
                    ? MultiLevelValues.HybridMultilevel
                    : MultiLevelValues.SingleLevel
            });

        abstractNum.AbstractNumberId = abstractNumId;

        float indentAccumulator = 0;

        for (int ilvl = 0; ilvl < configs.Count; ilvl++)
        {
            var cfg = configs[ilvl];
            // Indents add up across levels. With widths 20 and 30, level 1's left indent is
            // ToTwips(50) + 360, with a fixed 360 hanging.
            indentAccumulator += cfg.IndentWidth ?? ListPrefixFormatter.DEFAULT_INDENT_WIDTH;

            string lvlText;
            NumberFormatValues fmt;

            if (cfg.Kind != ListKind.UNORDERED)
            {
                fmt = MapNumberFormat(cfg.Format);
                // The placeholder names only this level's own counter, so a second-level item
                // reads "2." rather than "1.2.".
                lvlText = $"%{ilvl + 1}.";
            }
            else
            {
                fmt = NumberFormatValues.Bullet;
                lvlText = cfg.Bullet ?? "•";
            }

            var level = new Level(
                new StartNumberingValue { Val = cfg.Start ?? 1 },
                new NumberingFormat { Val = fmt },
                new LevelText { Val = lvlText },
                new LevelJustification { Val = LevelJustificationValues.Left },
                new PreviousParagraphProperties(
                    new Indentation
                    {
                        Left = (DocxConversions.ToTwips(indentAccumulator) + 360).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Hanging = "360"
                    }))
            {
                LevelIndex = ilvl
            };

            abstractNum.Append(level);
        }

        return abstractNum;
    }

    /// <summary>
    /// Keeps the first list reached at each depth in depth-first order as that level's settings.
    /// The depth == Count check ignores later lists at the same depth, and recursion is what
    /// reaches deeper levels.
    /// </summary>
    private static void CollectLevelConfigs(DocList list, int depth, List<DocList> configs)
    {
        if (depth == configs.Count)
            configs.Add(list);

        foreach (var item in list.Items)
        {
            if (item.Children is { } nested)
                CollectLevelConfigs(nested, depth + 1, configs);
        }
    }

    /// <summary>
    /// A null format, or any value not listed here, falls back to decimal numbering.
    /// </summary>
    private static NumberFormatValues MapNumberFormat(ListNumberFormat? format) => format switch
    {
        ListNumberFormat.LOWER_ALPHA => NumberFormatValues.LowerLetter,
        ListNumberFormat.UPPER_ALPHA => NumberFormatValues.UpperLetter,
        ListNumberFormat.LOWER_ROMAN => NumberFormatValues.LowerRoman,
        ListNumberFormat.UPPER_ROMAN => NumberFormatValues.UpperRoman,
        _ => NumberFormatValues.Decimal
    };

    private static AbstractNum BuildAbstractNum(int abstractNumId, NumberFormatValues numFmt, string lvlText)
    {
        // Builds a single-level definition starting at 1, with a fixed 720 left indent and a 360
        // hanging indent.
        var abstractNum = new AbstractNum(
            new MultiLevelType { Val = MultiLevelValues.SingleLevel },
            new Level(
                new StartNumberingValue { Val = 1 },
                new NumberingFormat { Val = numFmt },
                new LevelText { Val = lvlText },
                new LevelJustification { Val = LevelJustificationValues.Left },
                new PreviousParagraphProperties(
                    new Indentation { Left = "720", Hanging = "360" }))
            { LevelIndex = 0 });

        abstractNum.AbstractNumberId = abstractNumId;
        return abstractNum;
    }
}

/*
 * Translates keep-together and keep-with-next options into Word keep markup on single paragraphs,
 * sequences of paragraphs and tables. Paragraph flags are added only when missing, so existing
 * keep elements stay as they are. Tables combine row-level no-split flags with keep-with-next on
 * the paragraphs inside their rows.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using Ellerel.Core;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;

namespace Ellerel.Renderers.Docx;

/// <summary>
/// Emits OpenXML keep markup corresponding to Ellerel's KeepTogether/KeepWithNext semantics.
/// </summary>
internal static class DocxKeepMarkup
{
  public static void Apply(Paragraph paragraph, bool keepNext, bool keepLines)
  {
    // When neither flag is asked for, the paragraph is left without new properties.
    if (!keepNext && !keepLines)
    {
      return;
    }

    paragraph.ParagraphProperties ??= new ParagraphProperties();
    if (keepNext)
    {
      paragraph.ParagraphProperties.KeepNext ??= new KeepNext();
    }

    if (keepLines)
    {
      paragraph.ParagraphProperties.KeepLines ??= new KeepLines();
    }
  }

  public static void ApplyToParagraphSequence(IReadOnlyList<Paragraph> paragraphs, KeepOptions keep)
  {
    for (int i = 0; i < paragraphs.Count; i++)
    {
      bool isLast = i == paragraphs.Count - 1;
      // Together chains each paragraph to the next and keeps each one's lines, while the last gets
      // keep-next only with WithNext. For three paragraphs with Together alone, the first two get
      // keep-next and all three get keep-lines.
      Apply(paragraphs[i], (keep.WithNext && isLast) || (keep.Together && !isLast), keep.Together);
    }
  }

  public static void ApplyToTable(Table table, KeepOptions keep)
  {
    // The array gives the row count needed to spot the last row.
    TableRow[] rows = [.. table.Elements<TableRow>()];
    for (int i = 0; i < rows.Length; i++)
    {
      bool isLast = i == rows.Length - 1;
      if (keep.Together)
      {
        // Row properties are placed first in the row when created.
        TableRowProperties properties = rows[i].GetFirstChild<TableRowProperties>()
          ?? rows[i].InsertAt(new TableRowProperties(), 0);
        if (properties.GetFirstChild<CantSplit>() is null)
        {
          _ = properties.InsertAt(new CantSplit(), 0);
        }
      }

      // This is the same chaining as for paragraph sequences, applied to every paragraph in the
      // row, including nested ones found by Descendants.
      if ((keep.Together && !isLast) || (keep.WithNext && isLast))
      {
        foreach (Paragraph paragraph in rows[i].Descendants<Paragraph>())
        {
          Apply(paragraph, true, false);
        }
      }
    }
  }
}

/*
 * Produces the footnotes part of a Word document: two fixed separator entries come first, then one
 * footnote per entry, with its paragraphs from the shared paragraph builder and a styled reference
 * mark plus a preserved space placed at the start of the first paragraph. BuildReferenceRun makes
 * the matching in-text run, and its id must equal the entry number used for the footnote so the
 * two link up.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Ellerel.Layout;

namespace Ellerel.Renderers.Docx;

/// <summary>
/// Builds the OpenXML document footnotes part and inline reference run.
/// </summary>
internal static class DocxFootnoteBuilder
{
  /// <summary>
  /// The separator entries use ids -1 and 0, and entry numbers are written into the same Id
  /// attribute beside them.
  /// </summary>
  private const int SEPARATOR_ID = -1;
  private const int CONTINUATION_SEPARATOR_ID = 0;

  public static Run BuildReferenceRun(Ellerel.Core.Footnote note, int id)
  {
    Run run = new()
    {
      RunProperties = DocxParagraphBuilder.BuildRunProperties(note.MarkerStyle),
    };
    run.Append(new FootnoteReference { Id = id });
    return run;
  }

  public static Footnotes Build(IReadOnlyList<FootnoteEntry> notes, IReadOnlyDictionary<string, string> hyperlinkRelIds)
  {
    Footnotes footnotes = new();
    footnotes.Append(
      SpecialFootnote(SEPARATOR_ID, FootnoteEndnoteValues.Separator),
      SpecialFootnote(CONTINUATION_SEPARATOR_ID, FootnoteEndnoteValues.ContinuationSeparator));

    foreach (FootnoteEntry entry in notes)
    {
      Footnote footnote = new() { Id = entry.Number };
      List<Paragraph> paragraphs = DocxParagraphBuilder.BuildParagraphsFromModel(entry.Note.Content, hyperlinkRelIds);

      Run marker = new() { RunProperties = DocxParagraphBuilder.BuildRunProperties(entry.Note.MarkerStyle) };
      marker.Append(new FootnoteReferenceMark());

      // With no content paragraphs, a new empty paragraph is used so the footnote still shows its
      // mark.
      Paragraph first = paragraphs.Count > 0 ? paragraphs[0] : new Paragraph();
      ParagraphProperties? properties = first.ParagraphProperties;
      // Both branches give marker then space. When properties exist they stay the first child, so
      // each insert goes directly after them: the spacer goes in first, so the marker then lands
      // ahead of it.
      if (properties is not null)
      {
        _ = first.InsertAfter(BuildSpacerRun(), properties);
        _ = first.InsertAfter(marker, properties);
      }
      else
      {
        _ = first.InsertAt(marker, 0);
        _ = first.InsertAt(BuildSpacerRun(), 1);
      }

      // Only the empty case needs first appended, since otherwise it is already paragraphs[0] and
      // goes in with the loop.
      if (paragraphs.Count == 0)
      {
        footnote.Append(first);
      }
      else
      {
        foreach (Paragraph paragraph in paragraphs)
        {
          footnote.Append(paragraph);
        }
      }

      footnotes.Append(footnote);
    }

    return footnotes;
  }

  private static Run BuildSpacerRun()
  {
    Run run = new();
    // Preserve keeps the lone space from being dropped as surrounding whitespace.
    run.Append(new Text(" ") { Space = SpaceProcessingModeValues.Preserve });
    return run;
  }

  private static Footnote SpecialFootnote(int id, FootnoteEndnoteValues type)
  {
    Run run = new();
    run.Append(type == FootnoteEndnoteValues.Separator ? new SeparatorMark() : new ContinuationSeparatorMark());

    Paragraph paragraph = new();
    DocxParagraphBuilder.ApplyZeroSpacing(paragraph);
    paragraph.Append(run);

    return new Footnote(paragraph) { Id = id, Type = type };
  }
}

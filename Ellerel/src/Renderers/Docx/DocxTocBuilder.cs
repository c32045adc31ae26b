/*
 * Builds one Word paragraph holding a complex TOC field whose instruction covers heading levels
 * one through the contents' maximum level. The field's result is only placeholder text, so the
 * real entries appear once Word recomputes the field.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

using Ellerel.Core;

using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using HyperlinkType = DocumentFormat.OpenXml.Wordprocessing.Hyperlink;
using OxRun = DocumentFormat.OpenXml.Wordprocessing.Run;
using OxText = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace Ellerel.Renderers.Docx;

internal static class DocxTocBuilder {
    private const string PLACEHOLDER = "Right-click and choose Update Field to build the table of contents.";

    public static Paragraph Build(TableOfContents toc) {
        string maxLevelString = toc.MaxLevel.ToString(CultureInfo.InvariantCulture);
        string instruction = $" TOC \\o \"1-{maxLevelString}\" \\h \\z \\u ";

        // Dirty asks Word to update the field when the document opens, replacing the placeholder
        // result.
        var beginRun = new OxRun(
            new FieldChar { FieldCharType = FieldCharValues.Begin, Dirty = true });
        var instructionRun = new OxRun(
            new FieldCode(instruction) { Space = SpaceProcessingModeValues.Preserve });
        var separateRun = new OxRun(
            new FieldChar { FieldCharType = FieldCharValues.Separate });
        var placeholderRun = new OxRun(
            new OxText(PLACEHOLDER) { Space = SpaceProcessingModeValues.Preserve });
        var endRun = new OxRun(
            new FieldChar { FieldCharType = FieldCharValues.End });

        var paragraph = new Paragraph();
        DocxParagraphBuilder.ApplyZeroSpacing(paragraph);
        // Runs must stay in begin, code, separate, result, end order for the field to parse.
        paragraph.Append(beginRun, instructionRun, separateRun, placeholderRun, endRun);
        return paragraph;
    }
}

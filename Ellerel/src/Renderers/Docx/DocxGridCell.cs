/*
 * Defines a track size and a cell with its start, spans, text, source element and optional layout
 * box.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Docx;

internal sealed record DocxGridTrack(int Size);

internal sealed record DocxGridCell(
    int Row,
    int Column,
    int RowSpan,
    int ColumnSpan,
    string Value,
    IElement SourceElement,
    LayoutBox? Box = null
)
{
    public int EndRow => Row + RowSpan - 1;
}

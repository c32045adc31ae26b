using Ellerel.Fonts.Shared;
using Spreadsheet = DocumentFormat.OpenXml.Spreadsheet;

namespace Ellerel.Renderers.Xlsx;

/// <summary>
/// A font's resolved styling.
/// </summary>
internal sealed record XlsxFontStyle(
    bool Bold,
    bool Italic,
    bool Underline,
    float FontSize,
    Ellerel.Core.Color? Color,
    string? FontFamily,
    bool Strikethrough = false,
    Ellerel.Core.TextScript Script = Ellerel.Core.TextScript.NORMAL)
{
    /// <summary>The default font: 10 pt, in the sans family the writer falls back to.</summary>
    public XlsxFontStyle() : this(false, false, false, FontDefaults.FONT_SIZE, null, null) { }
}

/// <summary>
/// A cell format combination: the indices into the font, fill and border tables plus the
/// alignment and indent it carries.
/// </summary>
internal sealed record XlsxCellFormat(
    int FontId,
    int FillId,
    int BorderId,
    Spreadsheet.HorizontalAlignmentValues? HorizontalAlignment,
    Spreadsheet.VerticalAlignmentValues? VerticalAlignment,
    int Indent = 0,
    uint ReadingOrder = 0)
{
    /// <summary>The default format: the default font, no fill, no border, no alignment.</summary>
    public XlsxCellFormat() : this(0, 0, 0, null, null) { }
}

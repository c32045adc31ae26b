/*
 * Collects the distinct fonts, fills, borders and cell formats that spreadsheet cells use, and
 * gives each distinct value one stable position in its list. Each getter turns styles into a
 * cell-format index. It first interns the font, fill and border, then interns the combined format.
 * The public lists expose the entries in index order. Entries are only appended, so an index once
 * returned keeps pointing at the same value.
 */
using System;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Collections.Generic;
using Ellerel.Core;
using Ellerel.Fonts.Shared;
using Ellerel.Renderers.Xlsx;
using Color = Ellerel.Core.Color;
using Colors = Ellerel.Core.Colors;
using CellStyle = Ellerel.Core.CellStyle;
using VerticalAlignment = Ellerel.Core.VerticalAlignment;

namespace Ellerel.Renderers.Xlsx;

sealed class XlsxStyleRegistry
{
    readonly List<XlsxFontStyle> _fonts;
    readonly List<Color> _fills;
    readonly List<CellBorder?> _borders;
    readonly List<XlsxCellFormat> _cellFormats;
    readonly Dictionary<XlsxFontStyle,  int> _fontIndex;
    readonly Dictionary<Color, int> _fillIndex;
    readonly Dictionary<CellBorder, int> _borderIndex;
    readonly Dictionary<XlsxCellFormat, int> _cellFormatIndex;

    public IReadOnlyList<XlsxFontStyle>   Fonts       => _fonts;
    public IReadOnlyList<Color>           Fills       => _fills;
    public IReadOnlyList<CellBorder?>     Borders     => _borders;
    public IReadOnlyList<XlsxCellFormat>  CellFormats => _cellFormats;
    
    
    public XlsxStyleRegistry()
    {
        // The default font and format sit at index 0 with no dictionary entry, so GetFontIndex and
        // GetStyleIndex return 0 for defaults directly instead of interning them.
        _fonts = [ new() ];
        // Two transparent fills are seeded, so the first interned fill gets index 2. They are not
        // in _fillIndex, so interning Colors.Transparent itself appends a new entry.
        _fills = [ Colors.Transparent, Colors.Transparent];
        // Null at index 0 stands for no border; InternBorder appends only non-null borders.
        _borders = [ null];
        _cellFormats = [ new() ];
        _fontIndex = [];
        _fillIndex = [];
        _borderIndex = [];
        _cellFormatIndex = [];
    }
    
    public Color? SheetBackground { get; set; }

    /// <summary>Style index for a cell that uses only the sheet background (no header/zebra fill).</summary>
    public int GetSheetBackgroundStyleIndex()
    {
        // With no sheet background the default format 0 is enough.
        if (SheetBackground is not { } sb)
            return 0;
        return Intern(_cellFormats, _cellFormatIndex, new XlsxCellFormat(
            0, Intern(_fills, _fillIndex, sb), 0, null, null, 0));
    }

    /// <summary>Bottom-border cell format on the sheet background (fill + border + alignment).</summary>
    public int GetHorizontalLineStyleIndex(HorizontalLine line)
    {
        var borderIdx = InternBorder(CellBorder.BottomOnly(line.Thickness, line.Color, line.Style));
        int fillIdx = SheetBackground is { } sb
            ? Intern(_fills, _fillIndex, sb)
            : 0;
        return Intern(_cellFormats, _cellFormatIndex, new XlsxCellFormat(0, fillIdx, borderIdx, null, null, 0));
    }

    public int GetStyleIndex(CellStyle? cellStyle, TextStyle? textStyle = null, ParagraphStyle? paragraphStyle = null)
    {
        // Font
        var fontIdx = GetFontIndex(textStyle);

        // Fill — cell background takes priority over paragraph background
        int fillIdx = 0;
        if (cellStyle?.BackgroundColor is { } fill)
            fillIdx = Intern(_fills, _fillIndex, fill);
        else if (paragraphStyle?.BackgroundColor is { } paraBg)
            fillIdx = Intern(_fills, _fillIndex, paraBg);
        else if (SheetBackground is { } sb)
            fillIdx = Intern(_fills, _fillIndex, sb);

        // Indent levels are 9 points each, rounded and clamped to 0..15; 20pt gives 2.22, which
        // rounds to 2, while 200pt gives 22, which clamps to 15.
        int indent = paragraphStyle?.IndentLeft is > 0f and var pts
            ? Math.Clamp((int)MathF.Round(pts / 9f), 0, 15)
            : 0;

        // Border
        int borderIdx = 0;
        if (cellStyle?.Border is { } b)
            borderIdx = InternBorder(b);

        // A text alignment, when set, overrides the cell's alignment; an unset or unknown
        // alignment leaves it null.
        HorizontalAlignmentValues? hAlign = (textStyle?.Alignment ?? cellStyle?.HorizontalAlignment) switch
        {
            TextAlignment.LEFT    => HorizontalAlignmentValues.Left,
            TextAlignment.CENTER  => HorizontalAlignmentValues.Center,
            TextAlignment.RIGHT   => HorizontalAlignmentValues.Right,
            TextAlignment.JUSTIFY => HorizontalAlignmentValues.Justify,
            _                     => null
        };

        // Here 0 means context-dependent order, 1 means left-to-right and 2 means right-to-left.
        uint readingOrder = paragraphStyle?.Direction switch
        {
            TextDirection.LEFT_TO_RIGHT => 1u,
            TextDirection.RIGHT_TO_LEFT => 2u,
            _ => 0u
        };

        VerticalAlignmentValues? vAlign = cellStyle?.VerticalAlignment switch
        {
            VerticalAlignment.TOP    => VerticalAlignmentValues.Top,
            VerticalAlignment.BOTTOM => VerticalAlignmentValues.Bottom,
            VerticalAlignment.MIDDLE  => VerticalAlignmentValues.Center,
            _                         => null
        };

        // An all-default result reuses format 0 instead of appending a duplicate of it.
        if (fontIdx == 0 && fillIdx == 0 && borderIdx == 0 && hAlign is null && vAlign is null && indent == 0 && readingOrder == 0)
            return 0;  // use default cell format

        var key = new XlsxCellFormat(fontIdx, fillIdx, borderIdx, hAlign, vAlign, indent, readingOrder);
        return Intern(_cellFormats, _cellFormatIndex, key);
    }

    private int GetFontIndex(TextStyle? style)
    {
        if (style is null) return 0;

        // Unset flags default to false and an unset size to FontDefaults.FONT_SIZE, so unset and
        // explicitly default styles produce equal keys.
        var key = new XlsxFontStyle(style.FontWeight.IsBold(), style.Italic ?? false, style.Underline ?? false, style.FontSize ?? FontDefaults.FONT_SIZE,
            style.Color, style.FontFamily, style.Strikethrough ?? false, style.Script ?? TextScript.NORMAL);
        // A key equal to the default font maps to slot 0 rather than a new entry.
        if (key == new XlsxFontStyle()) return 0;
        return Intern(_fonts, _fontIndex, key);
    }

    /// <summary>
    /// This mirrors Intern but is separate because the list holds CellBorder? while the dictionary
    /// is keyed by CellBorder.
    /// </summary>
    int InternBorder(CellBorder border)
    {
        if (!_borderIndex.TryGetValue(border, out var index))
        {
            index = _borders.Count;
            _borders.Add(border);
            _borderIndex[border] = index;
        }
        return index;
    }

    /// <summary>
    /// Looks the key up by equality; on a miss it appends the key and records its position, so
    /// equal keys always get the same index.
    /// </summary>
    static int Intern<TKey>(List<TKey> list, Dictionary<TKey, int> index, TKey key)
    {
        if (!index.TryGetValue(key, out var i))
        {
            i = list.Count;
            list.Add(key);
            index[key] = i;
        }
        return i;
    }
}

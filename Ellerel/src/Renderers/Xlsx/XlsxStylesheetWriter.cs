/*
 * Turns a finished XlsxStyleRegistry into an OpenXML Stylesheet for a workbook. Write builds the
 * font, fill and border lists, one cell style format and the cell formats, each from the
 * registry's collections in order. As a result, the position of every written entry equals the
 * index the registry handed out. Cell formats then refer to fonts, fills and borders only by those
 * indices. The fill and border lists begin with fixed entries that stand in for the registry's
 * first two fills and first border, which the loops skip.
 */
namespace Ellerel.Renderers.Xlsx;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Ellerel.Core;
using Ellerel.Fonts.Shared;
using DocColor = DocumentFormat.OpenXml.Spreadsheet.Color;
using CoreColor = Ellerel.Core.Color;
using DocBorder = DocumentFormat.OpenXml.Spreadsheet.Border;
using Colors = Ellerel.Core.Colors;

/// <summary>
/// Holds no state; every call builds a fresh stylesheet from the registry passed in.
/// </summary>
internal static class XlsxStylesheetWriter
{
    /// <summary>
    /// The child elements are passed in the order the stylesheet schema lays out: fonts, then
    /// fills, borders, cell style formats and cell formats. Register all styles before calling,
    /// since the registry is read only at this point.
    /// </summary>
    public static Stylesheet Write(XlsxStyleRegistry styles)
        => new(
            BuildFonts(styles),
            BuildFills(styles),
            BuildBorders(styles),
            BuildCellStyleFormats(),
            BuildCellFormats(styles)
        );

    // ================================================================
    //  Fonts
    // ================================================================

    private static Fonts BuildFonts(XlsxStyleRegistry styles)
    {
        // One Font is appended per registry entry with none skipped, so Count matches and font
        // index N is registry font N.
        var fonts = new Fonts { Count = (uint)styles.Fonts.Count };

        foreach (XlsxFontStyle f in styles.Fonts)
        {
            var font = new Font
            {
                FontSize = new FontSize { Val = f.FontSize },
            };

            if (f.Bold)
                font.Bold = new Bold();
            if (f.Italic)
                font.Italic = new Italic();
            if (f.Strikethrough)
                font.Strike = new Strike();
            if (f.Underline)
                font.Underline = new Underline();
            // Only a non-normal script writes an element, and any script other than superscript is
            // written as subscript.
            if (f.Script != TextScript.NORMAL)
                font.VerticalTextAlignment = new VerticalTextAlignment
                {
                    Val = f.Script == TextScript.SUPERSCRIPT
                        ? VerticalAlignmentRunValues.Superscript
                        : VerticalAlignmentRunValues.Subscript
                };
            // Color is written as eight hex digits, alpha first; for example Alpha 255, Red 16,
            // Green 0, Blue 128 gives FF100080. Without a color the element is left out.
            if (f.Color.HasValue)
                font.Color = new DocColor
                {
                    Rgb = FormatArgb(f.Color.Value)
                };
            // A null family falls back to the Office name of the built-in sans family, so every
            // font carries a name.
            font.FontName = new FontName { Val = f.FontFamily ?? FontDefaults.OfficeName(BuiltinFamily.SANS) };

            fonts.Append(font);
        }

        return fonts;
    }

    // ================================================================
    //  Fills
    // ================================================================

    private static Fills BuildFills(XlsxStyleRegistry styles)
    {
        // Count includes the registry's first two fill slots, which are written here as the fixed
        // none and gray125 entries instead of from the registry.
        var fills = new Fills
        {
            Count = (uint)styles.Fills.Count
        };

        // Fixed entry 0: no fill
        fills.Append(new Fill(
            new PatternFill { PatternType = PatternValues.None }
        ));

        // Fixed entry 1: gray125 pattern (required by Excel)
        fills.Append(new Fill(
            new PatternFill { PatternType = PatternValues.Gray125 }
        ));

        // Background fills (skip the two fixed entries already written above)
        foreach (CoreColor color in styles.Fills.Skip(2))
        {
            // Each registered color becomes a solid fill with that color as its foreground; its
            // index is its position in styles.Fills, two or higher.
            fills.Append(new Fill(
                new PatternFill(
                    new ForegroundColor { Rgb = FormatArgb(color) },
                    new BackgroundColor { Indexed = 64 }
                )
                {
                    PatternType = PatternValues.Solid
                }
            ));
        }

        return fills;
    }

    // ================================================================
    //  Borders
    // ================================================================

    private static DocumentFormat.OpenXml.Spreadsheet.Borders BuildBorders(XlsxStyleRegistry styles)
    {
        // As with fills, Count includes the registry's reserved first border, which is written
        // here as an all-empty border.
        var borders = new DocumentFormat.OpenXml.Spreadsheet.Borders
        {
            Count = (uint)styles.Borders.Count
        };

        // Fixed entry 0: no border
        borders.Append(new DocBorder(
            new LeftBorder(),
            new RightBorder(),
            new TopBorder(),
            new BottomBorder(),
            new DiagonalBorder()
        ));

        // Border entries (skip empty — index 0 is already reserved as borderId=0)
        foreach (CellBorder border in styles.Borders.Skip(1))
        {
            // A border without a color is drawn black, and the same color is used for every drawn
            // side.
            string color = FormatArgb(border.Color ?? Colors.Black);

            // A side is drawn only when its width is positive; zero or a negative width leaves an
            // empty element with no style. Width and the shared Style choose the line type.
            LeftBorder left = border.Left > 0
                ? new LeftBorder(new DocColor { Rgb = color })
                {
                    Style = ToBorderStyleValue(border.Left, border.Style)
                }
                : new LeftBorder();

            RightBorder right = border.Right > 0
                ? new RightBorder(new DocColor { Rgb = color })
                {
                    Style = ToBorderStyleValue(border.Right, border.Style)
                }
                : new RightBorder();

            TopBorder top = border.Top > 0
                ? new TopBorder(new DocColor { Rgb = color })
                {
                    Style = ToBorderStyleValue(border.Top, border.Style)
                }
                : new TopBorder();

            BottomBorder bottom = border.Bottom > 0
                ? new BottomBorder(new DocColor { Rgb = color })
                {
                    Style = ToBorderStyleValue(border.Bottom, border.Style)
                }
                : new BottomBorder();

            // Diagonals are always written empty.
            borders.Append(new DocBorder(
                left, right, top, bottom, new DiagonalBorder()));
        }

        return borders;
    }

    // ================================================================
    //  Cell Style Formats
    // ================================================================

    private static CellStyleFormats BuildCellStyleFormats()
        => new(
            new CellFormat
            {
                NumberFormatId = 0,
                FontId = 0,
                FillId = 0,
                BorderId = 0
            }
        )
        { Count = 1 };

    // ================================================================
    //  Cell Formats
    // ================================================================

    private static CellFormats BuildCellFormats(XlsxStyleRegistry styles)
    {
        var formats = new CellFormats
        {
            Count = (uint)styles.CellFormats.Count
        };

        foreach (XlsxCellFormat fmt in styles.CellFormats)
        {
            // FormatId 0 points at the single entry from BuildCellStyleFormats, and NumberFormatId
            // 0 is the built-in General format, so every cell format shares one number format.
            var cf = new CellFormat
            {
                NumberFormatId = 0,
                FontId = (uint)fmt.FontId,
                FillId = (uint)fmt.FillId,
                BorderId = (uint)fmt.BorderId,
                FormatId = 0,
            };

            // Apply attributes for non-default values
            if (fmt.FontId > 0)
                cf.ApplyFont = true;
            // Index 0 in each list is the default entry, so the font, fill and border apply flags
            // are set only for nonzero ids.
            if (fmt.FillId > 0)
                cf.ApplyFill = true;
            if (fmt.BorderId > 0)
                cf.ApplyBorder = true;

            // Alignment
            if (fmt.HorizontalAlignment.HasValue ||
                 fmt.VerticalAlignment.HasValue ||
                 fmt.Indent > 0 ||
                 fmt.ReadingOrder > 0)
            {
                // Alignment is written only when horizontal, vertical, indent or reading order is
                // set; otherwise the format has no Alignment element.
                cf.ApplyAlignment = true;
                var alignment = new Alignment
                {
                    Horizontal = fmt.HorizontalAlignment.HasValue ? fmt.HorizontalAlignment.Value : null,
                    Vertical = fmt.VerticalAlignment.HasValue ? fmt.VerticalAlignment.Value : null,
                };
                // Reading order is copied only when positive, so zero leaves the attribute absent.
                if (fmt.ReadingOrder > 0)
                    alignment.ReadingOrder = fmt.ReadingOrder;
                if (fmt.Indent > 0)
                {
                    // An indent is always paired with a horizontal alignment. Left is supplied
                    // only when none was given, so an explicit Right or Center keeps its value
                    // alongside the indent.
                    alignment.Horizontal ??= HorizontalAlignmentValues.Left;
                    alignment.Indent = (uint)fmt.Indent;
                }
                cf.Alignment = alignment;
            }

            formats.Append(cf);
        }

        // Count equals the registry's cell format count because every entry is appended in order,
        // so a cell's style index is its registry position.
        return formats;
    }

    // ================================================================
    //  Helpers
    // ================================================================

    private static string FormatArgb(CoreColor color)
        => $"{color.Alpha:X2}{color.Red:X2}{color.Green:X2}{color.Blue:X2}";

    /// <summary>
    /// Maps a side width and line style to a border style. Dashed gives Dashed up to width 1 and
    /// MediumDashed above it, and dotted gives Dotted at any width. Every other style goes by width
    /// alone; for example 0.5 gives Thin, 1.5 gives Medium and 3 gives Thick.
    /// </summary>
    private static BorderStyleValues ToBorderStyleValue(
        float width,
        LineStyle style)
        => style switch
        {
            LineStyle.DASHED => width <= 1
                ? BorderStyleValues.Dashed
                : BorderStyleValues.MediumDashed,
            LineStyle.DOTTED => BorderStyleValues.Dotted,
            _ => width switch
            {
                <= 1 => BorderStyleValues.Thin,
                <= 2 => BorderStyleValues.Medium,
                _ => BorderStyleValues.Thick,
            }
        };
}

/*
 * Builds A1-style spreadsheet cell references from 1-based row and column numbers, such as (3, 28)
 * giving "AB3".
 */
using System.Globalization;
using System.Text;

namespace Ellerel.Renderers.Xlsx;

internal static class XlsxCellReference
{
    public static string Format(int row, int column)
    {
        return ToColumnName(column) + row.ToString(CultureInfo.InvariantCulture);
    }

    private static string ToColumnName(int column)
    {
        var builder = new StringBuilder();
        while (column > 0)
        {
            // Decrementing before each digit gives base 26 with no zero digit, so column 28 yields
            // 'B', then 'A', making "AB".
            column--;
            builder.Insert(0, (char)('A' + column % 26));
            column /= 26;
        }

        return builder.ToString();
    }
}

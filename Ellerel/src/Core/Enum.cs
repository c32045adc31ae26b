/*
 * Public option enums for fonts, pages, output formats, tables, lists, images, attachments,
 * Factur-X profiles, page backgrounds and fields.
 */
namespace Ellerel.Core;

/// <summary>
/// Values follow the standard numeric font-weight scale, where 400 is normal and 700 bold.
/// </summary>
public enum FontWeight
{
    LIGHT = 300,
    NORMAL = 400,
    MEDIUM = 500,
    SEMI_BOLD = 600,
    BOLD = 700,
    BLACK = 900
}

public enum PageOrientation
{
    PORTRAIT,
    LANDSCAPE,
}

public enum OutputFormat
{
    PDF,
    DOCX,
    XLSX,
    HTML
}

/// <summary>
/// LayoutIssueDetector sums the values of FIXED columns as widths in points.
/// </summary>
public enum ColumnKind
{
    FIXED,
    RELATIVE
}

public enum PdfAttachmentRelationship
{
    DATA,
    SOURCE,
    ALTERNATIVE,
    SUPPLEMENT,
    UNSPECIFIED
}

public enum FacturXProfile
{
    MINIMUM,
    BASIC_WL,
    BASIC,
    EN16931,
    EXTENDED,
    X_RECHNUNG
}

public enum LineStyle
{
    SOLID,
    DASHED,
    DOTTED
}

public enum ListKind
{
    UNORDERED,
    ORDERED
}

public enum ListNumberFormat
{
    DECIMAL,
    LOWER_ALPHA,
    UPPER_ALPHA,
    LOWER_ROMAN,
    UPPER_ROMAN
}

public enum ImageFit
{
    WIDTH,
    ORIGINAL
}

public enum DocRowItemSizing
{
    RELATIVE,
    FIXED
}

public enum PageBackgroundFit
{
    COVER,
    CONTAIN,
    STRETCH,
    TILE
}

internal enum EmbeddedImageFormat
{
    JPEG,
    PNG
}

public enum FieldKind
{
    PAGE_NUMBER,
    TOTAL_PAGES,
    RENDER_DATE
}

/*
 * Builds a header paragraph holding one page-centred VML watermark shape, either WordArt text or a
 * picture. Build falls back to a 612 by 792 point page when a size is missing. It takes the text
 * path whenever Text is non-null, and otherwise the image path, which uses the caller's
 * relationship id for the picture. Each path returns a Picture whose shapetype definition precedes
 * the shape, which points to it by "#" plus its id. Both shapes use the same id, z-index and
 * page-relative centring, and every number goes through Number.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Vml.Office;
using DocumentFormat.OpenXml.Wordprocessing;
using Ellerel.Core;
using Ellerel.Fonts.Shared;
using Color = Ellerel.Core.Color;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Lock = DocumentFormat.OpenXml.Vml.Office.Lock;
using Path = DocumentFormat.OpenXml.Vml.Path;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Shape = DocumentFormat.OpenXml.Vml.Shape;
using VmlShapetype = DocumentFormat.OpenXml.Vml.Shapetype;

namespace Ellerel.Renderers.Docx;

// Produces a VML-backed watermark paragraph for a header. The shape is
// emitted with `mso-position-*-relative:page` so Word anchors it to the page rather
// than the text column. Rotation uses the mathematical convention where
// *positive angles are counter-clockwise*; VML treats positive as clockwise and so
// we negate it on the way out. Two shapetypes are declared (_x0000_t136 for text
// WordArt, _x0000_t75 for images) so each instance can reference its type by id.
internal static class DocxWatermarkBuilder
{
    // Average glyph advance width as a fraction of the em.
    internal const float CHAR_ASPECT = 0.8f;

    /// <summary>
    /// Auto-sized text spans this fraction of the page diagonal, and an image may fill at most this
    /// fraction of the page width and of the page height; page defaults are in points.
    /// </summary>
    private const float DIAGONAL_FRACTION = 0.55f;
    private const float IMAGE_FRACTION = 0.7f;
    private const float DEFAULT_PAGE_WIDTH = 612f;
    private const float DEFAULT_PAGE_HEIGHT = 792f;

    // Convert anticlockwise degrees (cos/sin convention) to VML's clockwise rotation.
    internal static float ToVmlRotation(float ccwDegrees)
        => ((360f - ccwDegrees) % 360f + 360f) % 360f;

    /// <summary>
    /// Page sizes are optional because the watermark is sized against them. Only the image path
    /// reads imageRelId.
    /// </summary>
    public static Paragraph Build(
        Watermark watermark,
        string imageRelId,
        float? pageWidth,
        float? pageHeight)
    {
        // A null dimension is replaced on its own, so a caller may supply just one of them.
        float pageW = pageWidth ?? DEFAULT_PAGE_WIDTH;
        float pageH = pageHeight ?? DEFAULT_PAGE_HEIGHT;

        // Text wins over an image, so a watermark carrying both renders as text.
        DocumentFormat.OpenXml.Wordprocessing.Picture picture = watermark.Text != null
            ? BuildTextWatermark(watermark, pageW, pageH)
            : BuildImageWatermark(watermark, imageRelId, pageW, pageH);

        // The picture sits inside a single run in a paragraph of its own.
        var paragraph = new Paragraph(new Run(picture));
        DocxParagraphBuilder.ApplyZeroSpacing(paragraph);
        return paragraph;
    }

    private static DocumentFormat.OpenXml.Wordprocessing.Picture BuildTextWatermark(
        Watermark watermark, float pageWidth, float pageHeight)
    {
        string text = watermark.Text!;
        // Counts Unicode scalar values rather than UTF-16 chars, so a surrogate-pair character
        // adds one to the estimated width, not two.
        int charCount = 0;
        foreach (Rune _ in text.EnumerateRunes())
        {
            charCount++;
        }

        // Prefer the configured font size; otherwise default to 55% of the page diagonal.
        float width, height;
        // With a fixed size, the box grows with the text; without one, the width is fixed and the
        // height shrinks as the text gets longer.
        if (watermark.FontSize is float explicitSize)
        {
            // With line-height multiplier m, FontSize 48 and 10 characters gives height 48m and
            // width 48m × 0.8 × 10 = 384m points.
            height = FontDefaults.LINE_HEIGHT_MULTIPLIER * explicitSize;
            width = height * CHAR_ASPECT * charCount;
        }
        else
        {
            // On the default page the diagonal is sqrt(612² + 792²) ≈ 1000.9, so the width is
            // about 550.5pt, and 9 characters give a height of 550.5 / 7.2 ≈ 76.5pt.
            float pageDiagonal = MathF.Sqrt(pageWidth * pageWidth + pageHeight * pageHeight);
            width = DIAGONAL_FRACTION * pageDiagonal;
            height = width / (CHAR_ASPECT * charCount);
        }

        // Anchored to the page with no horizontal/vertical offset — Word centres it naturally.
        string style = "position:absolute;margin-left:0;margin-top:0;" +
            $"width:{Number(width)}pt;height:{Number(height)}pt;" +
            "rotation:" + Number(ToVmlRotation(watermark.Rotation)) +
            ";z-index:-251654144;mso-position-horizontal:center;mso-position-horizontal-relative:page;" +
            "mso-position-vertical:center;mso-position-vertical-relative:page";

        // The family name is wrapped in double quotes inside the CSS-like style.
        var textPath = new TextPath
        {
            Style = "font-family:\"" + (watermark.FontFamily ?? FontDefaults.OfficeName(BuiltinFamily.SANS)) + "\"",
            String = text,
        };

        // The fill carries the opacity, and the text path supplies the glyph outlines that fill is
        // painted into.
        OpenXmlElement[] shapeChildren = [new Fill { Opacity = Number(watermark.Opacity) }, textPath];

        // The Type must match the shapetype id built below, or the shape loses its WordArt
        // geometry. The shape has no stroke, so only the coloured fill is drawn.
        var shape = new Shape(shapeChildren)
        {
            Id = "EllerelWatermark",
            Type = "#_x0000_t136",
            Style = style,
            FillColor = ToHexColor(watermark.Color),
            Stroked = false,
            AllowInCell = false,
        };

        // The shapetype is placed before the shape that refers to it.
        return new DocumentFormat.OpenXml.Wordprocessing.Picture(BuildTextShapetype(), shape);
    }

    // Standard WordArt-text shapetype definition (_x0000_t136), always included.
    private static VmlShapetype BuildTextShapetype()
    {
        // VML numbers formulas @0, @1 and so on by position, so the ConnectionPoints and EdgePath
        // strings below rely on this exact order.
        OpenXmlElement[] formulaChildren =
        [
            new Formula { Equation = "sum #0 0 10800" },
            new Formula { Equation = "prod #0 2 1" },
            new Formula { Equation = "sum 21600 0 @1" },
            new Formula { Equation = "sum 0 0 @2" },
            new Formula { Equation = "sum 21600 0 @3" },
            new Formula { Equation = "if @0 @3 0" },
            new Formula { Equation = "if @0 21600 @1" },
            new Formula { Equation = "if @0 0 @2" },
            new Formula { Equation = "if @0 @4 21600" },
            new Formula { Equation = "mid @5 @6" },
            new Formula { Equation = "mid @8 @5" },
            new Formula { Equation = "mid @7 @8" },
            new Formula { Equation = "mid @6 @7" },
            new Formula { Equation = "sum @6 0 @5" },
        ];

        OpenXmlElement[] pathChildren =
        [
            new Formulas(formulaChildren),
            new Path
            {
                AllowTextPath = true,
                ConnectionPointType = ConnectValues.Custom,
                ConnectionPoints = "@9,0;@10,10800;@11,21600;@12,10800",
                ConnectAngles = "270,180,90,0"
            },
            new TextPath { On = true, FitShape = true },
            new Lock { Extension = ExtensionHandlingBehaviorValues.Edit, TextLock = true, ShapeType = true }
        ];

        // All coordinates in this shapetype are relative to a 21600 by 21600 grid.
        return new VmlShapetype(pathChildren)
        {
            Id = "_x0000_t136",
            CoordinateSize = "21600,21600",
            OptionalNumber = 136,
            Adjustment = "10800",
            EdgePath = "m@7,l@8,m@5,21600l@6,21600e"
        };
    }

    private static DocumentFormat.OpenXml.Wordprocessing.Picture BuildImageWatermark(
        Watermark watermark, string imageRelId, float pageWidth, float pageHeight)
    {
        (int width, int height) = ImageParser.GetDimensions(watermark.ImageData!);
        // A 1000×500 image on the default page gives min(428.4/1000, 554.4/500) = 0.4284, so it is
        // drawn at 428.4×214.2pt. Pixel dimensions are treated as points and the aspect ratio is
        // kept.
        float scale = MathF.Min(pageWidth * IMAGE_FRACTION / width, pageHeight * IMAGE_FRACTION / height);
        float targetWidth = width * scale;
        float targetHeight = height * scale;

        string style = "position:absolute;margin-left:0;margin-top:0;" +
            $"width:{Number(targetWidth)}pt;height:{Number(targetHeight)}pt;" +
            "z-index:-251654144;mso-position-horizontal:center;mso-position-horizontal-relative:page;" +
            "mso-position-vertical:center;mso-position-vertical-relative:page";

        var imageData = new ImageData
        {
            RelationshipId = imageRelId,
            Title = "watermark",
        };
        // Any opacity below 1 gets the same fixed washout. The opacity value itself is never
        // written for images.
        if (watermark.Opacity < 1f)
        {
            imageData.Gain = "19661f";       // washout: reduced gain, raised black level
            imageData.BlackLevel = "22938f";
        }

        // No fill colour is set here; the picture data is the whole content, and the Type points
        // at the picture shapetype.
        var shape = new Shape(imageData)
        {
            Id = "EllerelWatermark",
            Type = "#_x0000_t75",
            Style = style,
            Stroked = false,
            AllowInCell = false,
        };

        return new DocumentFormat.OpenXml.Wordprocessing.Picture(BuildImageShapetype(), shape);
    }

    // Standard picture shapetype definition (_x0000_t75), always included.
    private static VmlShapetype BuildImageShapetype()
    {
        // These formulas are also referenced by position (@n) from EdgePath, so their order must
        // not change.
        OpenXmlElement[] formulaChildren =
        [
            new Formula { Equation = "if lineDrawn pixelLineWidth 0" },
            new Formula { Equation = "sum @0 1 0" },
            new Formula { Equation = "sum 0 0 @1" },
            new Formula { Equation = "prod @2 1 2" },
            new Formula { Equation = "prod @3 21600 pixelWidth" },
            new Formula { Equation = "prod @3 21600 pixelHeight" },
            new Formula { Equation = "sum @0 0 1" },
            new Formula { Equation = "prod @6 1 2" },
            new Formula { Equation = "prod @7 21600 pixelWidth" },
            new Formula { Equation = "sum @8 21600 0" },
            new Formula { Equation = "prod @7 21600 pixelHeight" },
            new Formula { Equation = "sum @10 21600 0" }
        ];

        OpenXmlElement[] shapeChildren =
        [
            new Stroke { JoinStyle = StrokeJoinStyleValues.Miter },
            new Formulas(formulaChildren),
            new Path
            {
                AllowExtrusion = false,
                AllowGradientShape = true,
                ConnectionPointType = ConnectValues.Rectangle
            },
            new Lock { Extension = ExtensionHandlingBehaviorValues.Edit, AspectRatio = true }
        ];

        // The shapetype is neither filled nor stroked, so only the referenced image is visible.
        return new VmlShapetype(shapeChildren)
        {
            Id = "_x0000_t75",
            CoordinateSize = "21600,21600",
            OptionalNumber = 75,
            EdgePath = "m@4@5l@4@11@9@11@9@5xe",
            Filled = false,
            Stroked = false,
            PreferRelative = true
        };
    }

    /// <summary>
    /// Writes at most three decimals with a culture-independent '.', so 550.4567 becomes "550.457"
    /// and 12 becomes "12".
    /// </summary>
    private static string Number(float value) =>
        value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes two uppercase hex digits per channel, so red 255, green 0, blue 128 gives "#FF0080".
    /// </summary>
    private static string ToHexColor(Color color) =>
        $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";
}

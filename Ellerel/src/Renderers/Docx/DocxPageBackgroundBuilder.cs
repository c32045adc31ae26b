/*
 * Builds a Word paragraph holding a VML rectangle that covers one page behind the text. A set
 * solid color wins over a gradient, and a gradient wins over an image, which is used only when a
 * relationship id is supplied; with none of these the result is null. The rectangle takes the
 * given page size, falling back to 612 by 792 points, and is anchored to the page's top-left
 * corner. The paragraph gets zero spacing from DocxParagraphBuilder.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Wordprocessing;
using Ellerel.Core;
using System.Text;
using Color = Ellerel.Core.Color;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;

namespace Ellerel.Renderers.Docx;

internal static class DocxPageBackgroundBuilder
{
    /// <summary>
    /// A negative z-index places the shape behind the body text.
    /// </summary>
    private const string Z_INDEX = "-251656192";
    private const float DEFAULT_PAGE_WIDTH = 612f;
    private const float DEFAULT_PAGE_HEIGHT = 792f;

    /// <summary>
    /// Adding 360 before the second modulo keeps the result in [0, 360) for any input; e.g. 0 gives
    /// 90, 90 gives 0 and 180 gives 270.
    /// </summary>
    internal static float ToVmlAngle(float ccwDegrees) =>
        ((90f - ccwDegrees) % 360f + 360f) % 360f;

    public static Paragraph? Build(PageBackground background, string? imageRelId,
        float? pageWidth, float? pageHeight)
    {
        float width = pageWidth ?? DEFAULT_PAGE_WIDTH;
        float height = pageHeight ?? DEFAULT_PAGE_HEIGHT;

        Fill? fill = background.Color is null
            ? background.Gradient is not null
                ? GradientFill(background.Gradient)
                : imageRelId is not null
                    ? ImageFill(imageRelId, background.ImageFit)
                    : null
            : null;
        if (background.Color is null && fill is null)
            return null;

        // Absolute to both page edges so the background always covers a single page.
        string style = $"position:absolute;margin-left:0;margin-top:0;" +
                       $"width:{Number(width)}pt;height:{Number(height)}pt;" +
                       $"z-index:{Z_INDEX};mso-position-horizontal:left;" +
                       "mso-position-horizontal-relative:page;mso-position-vertical:top;" +
                       "mso-position-vertical-relative:page";

        Rectangle rect = new()
        {
            Id = "EllerelPageBackground",
            Style = style,
            Stroked = false,
            AllowInCell = false,
        };
        // fill is non-null in the else branch because the earlier check returned when both color
        // and fill were absent.
        if (background.Color is { } solid)
            rect.FillColor = "#" + DocxConversions.ToOpaqueHex(solid);
        else
            rect.Append(fill!);

        Paragraph paragraph = new(new Run(new Picture(rect)));
        DocxParagraphBuilder.ApplyZeroSpacing(paragraph);
        return paragraph;
    }

    private static Fill GradientFill(LinearGradient gradient)
    {
        // At least one stop is required; an empty list throws on the index.
        IReadOnlyList<GradientStop> stops = gradient.Stops;
        Fill fill = new()
        {
            Type = FillTypeValues.Gradient,
            Color = ToHexColor(stops[0].Color),
            Color2 = ToHexColor(stops[^1].Color),
            Angle = (decimal)ToVmlAngle(gradient.Angle),
        };
        // Two stops are fully described by Color and Color2; e.g. offsets 0, 0.5, 1 give "0%
        // #FF0000;50% #00FF00;100% #0000FF".
        if (stops.Count > 2)
        {
            StringBuilder sb = new();
            for (int i = 0; i < stops.Count; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(Number(stops[i].Offset * 100f)); sb.Append("% ");
                sb.Append(ToHexColor(stops[i].Color));
            }
            fill.Colors = sb.ToString();
        }
        return fill;
    }

    /// <summary>
    /// Only TILE tiles; every other fit stretches the image as a frame.
    /// </summary>
    private static Fill ImageFill(string relationshipId, PageBackgroundFit fit) =>
        new()
        {
            Type = fit == PageBackgroundFit.TILE ? FillTypeValues.Tile : FillTypeValues.Frame,
            RelationshipId = relationshipId,
        };

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, with up to three decimals, e.g.
    /// 33.33333 gives "33.333".
    /// </summary>
    private static string Number(float value) =>
        value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Alpha is dropped.
    /// </summary>
    private static string ToHexColor(Color color) =>
        $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";
}

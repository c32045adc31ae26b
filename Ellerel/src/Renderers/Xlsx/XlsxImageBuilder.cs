using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Office2019.Drawing.SVG;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace Ellerel.Renderers.Xlsx;

internal static class XlsxImageBuilder
{
    /// <summary>
    /// The extension URI Excel pairs an SVG rendition with in <c>a:blip</c> - a fallback PNG stays
    /// referenced by the blip itself, so a viewer without SVG support still draws the picture.
    /// </summary>
    private const string SVG_BLIP_EXTENSION_URI = "{96DAC541-7B7A-43D3-8B79-37D633B846F1}";

    /// <summary>
    /// Builds a one-cell anchor with an explicit extent.
    /// </summary>
    /// <param name="svgRelId">
    /// The picture part's SVG sibling relationship, when the part has one. The blip keeps its PNG
    /// fallback and gains an <c>asvg:svgBlip</c> extension that Excel prefers.
    /// </param>
    public static Xdr.OneCellAnchor BuildAnchor(XlsxImageAnchor anchor, string relId, int index,
        string? svgRelId = null)
    {
        // The name and the drawing Id both come from index, so callers must pass a distinct index
        // per picture on a sheet.
        string name = $"Image{index}";
        Blip blip = new() { Embed = relId };
        if (svgRelId is not null)
        {
            // The PNG stays in Embed, and the SVG is only added as an extension, so readers
            // without SVG support still draw the PNG.
            blip.Append(new BlipExtensionList(
                new BlipExtension(new SVGBlip { Embed = svgRelId })
                {
                    Uri = SVG_BLIP_EXTENSION_URI
                }
            ));
        }

        // The extent is given explicitly and the picture is locked to its aspect ratio. The size
        // is therefore fixed in EMU rather than following cell sizes.
        return new Xdr.OneCellAnchor(
            new Xdr.FromMarker(
                new Xdr.ColumnId(anchor.AnchorColumn.ToString(CultureInfo.InvariantCulture)),
                new Xdr.ColumnOffset(anchor.ColumnOffsetEmu.ToString(CultureInfo.InvariantCulture)),
                new Xdr.RowId(anchor.AnchorRow.ToString(CultureInfo.InvariantCulture)),
                new Xdr.RowOffset("0")
            ),
            new Xdr.Extent { Cx = anchor.CxEmu, Cy = anchor.CyEmu },
            new Xdr.Picture(
                new Xdr.NonVisualPictureProperties(
                    new Xdr.NonVisualDrawingProperties { Id = (uint)index, Name = name },
                    new Xdr.NonVisualPictureDrawingProperties(new PictureLocks { NoChangeAspect = true })
                ),
                new Xdr.BlipFill(
                    blip,
                    new Stretch(new FillRectangle())
                ),
                new Xdr.ShapeProperties(
                    new Transform2D(
                        new Offset { X = 0L, Y = 0L },
                        new Extents { Cx = anchor.CxEmu, Cy = anchor.CyEmu }
                    ),
                    new PresetGeometry(new AdjustValueList()) { Preset = ShapeTypeValues.Rectangle }
                )
            ),
            new Xdr.ClientData()
        );
    }
}

/*
 * Turns a laid-out image box into an inline DrawingML picture inside a run or a zero-spaced
 * paragraph. The size comes from the box's width and height scaled to EMU, and the blip embeds the
 * main image part by relationship id. When an SVG part id is given, a blip extension also
 * references that part. The paragraph form also applies the alignment of the source Image or
 * VectorGraphic element, and other source elements leave the paragraph unaligned.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Office2019.Drawing.SVG;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Docx;

/// <summary>
/// Builds OpenXML drawing elements for embedded raster images.
/// </summary>
internal static class DocxImageBuilder
{
  /// <summary>
  /// Scale from layout units to EMU: a 100 by 50 box becomes 1,270,000 by 635,000 EMU.
  /// </summary>
  private const long EMU_PER_LAYOUT_UNIT = 12700L;
  private const string SVG_BLIP_EXTENSION_URI = "{96DAC541-7B7A-43D3-8B79-37D633B846F1}";

  /// <summary>
  /// Creates a paragraph containing the image drawing, aligned per the image's alignment property.
  /// </summary>
  public static W.Paragraph BuildImageParagraph(LayoutBox imageBox, string relId, int index, string? svgRelId = null)
  {
    W.Paragraph paragraph = new(BuildImageRun(imageBox, relId, index, svgRelId));
    DocxParagraphBuilder.ApplyZeroSpacing(paragraph);

    // Only Image and VectorGraphic carry an alignment; any other source yields null, and no
    // justification is set.
    TextAlignment? alignment = imageBox.SourceElement switch
    {
      Image img => img.Alignment,
      VectorGraphic svg => svg.Alignment,
      _ => null,
    };

    if (alignment is TextAlignment align)
    {
      // The null-forgiving access takes the properties as present after ApplyZeroSpacing above.
      paragraph.ParagraphProperties!.Justification = new W.Justification { Val = DocxParagraphBuilder.MapAlignment(align) };
    }

    return paragraph;
  }

  /// <summary>
  /// Creates a run containing an OpenXML drawing for the image.
  /// </summary>
  public static W.Run BuildImageRun(LayoutBox imageBox, string relId, int index, string? svgRelId = null)
  {
    return new W.Run(BuildDrawing(imageBox, relId, index, svgRelId));
  }

  private static W.Drawing BuildDrawing(LayoutBox imageBox, string relId, int index, string? svgRelId)
  {
    // The cast truncates any fraction of an EMU, so 10.5 units gives 133,350 exactly, while
    // fractional results are cut down.
    long cx = (long)(imageBox.Width * EMU_PER_LAYOUT_UNIT);
    long cy = (long)(imageBox.Height * EMU_PER_LAYOUT_UNIT);
    // The index feeds both the drawing's name and its DocProperties id, so distinct indexes keep
    // both distinct within one document.
    string name = $"Image{index}";

    Blip blip = new() { Embed = relId };
    // Without an SVG part the blip carries only the main image reference.
    if (svgRelId != null)
    {
      blip.Append(new BlipExtensionList(
        new BlipExtension(new SVGBlip { Embed = svgRelId }) { Uri = SVG_BLIP_EXTENSION_URI }));
    }

    // Extent and the shape's Extents carry the same size, and zero effect extents and zero wrap
    // distances keep the picture tight to the box.
    DW.Inline inline = new(
      new Extent { Cx = cx, Cy = cy },
      new EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
      new DW.DocProperties { Id = (uint)index, Name = name },
      new DW.NonVisualGraphicFrameDrawingProperties(
        new GraphicFrameLocks { NoChangeAspect = true }),
      new Graphic(
        new GraphicData(
          new PIC.Picture(
            new PIC.NonVisualPictureProperties(
              new PIC.NonVisualDrawingProperties { Id = 0U, Name = name },
              new PIC.NonVisualPictureDrawingProperties()),
            new PIC.BlipFill(blip, new Stretch(new FillRectangle())),
            new PIC.ShapeProperties(
              new Transform2D(new Offset { X = 0L, Y = 0L }, new Extents { Cx = cx, Cy = cy }),
              new PresetGeometry(new AdjustValueList()) { Preset = ShapeTypeValues.Rectangle })))
        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
    { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U };

    return new W.Drawing(inline);
  }
}

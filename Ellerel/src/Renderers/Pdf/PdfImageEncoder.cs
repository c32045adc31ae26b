/*
 * Turns image bytes into a PdfImageData ready for embedding. Non-JPEG input takes the PNG path.
 * JPEGs and simple PNGs keep their compressed bytes, and PdfImageData carries the matching filter,
 * color space and decode parameters. Every other case is fully decoded to RGBA with ImageSharp,
 * then deflated as separate RGB and alpha buffers. PNG support rests on a small chunk scan that
 * collects the header fields, the palette, the transparency and the joined IDAT data into a
 * PngChunks record.
 */
using Ellerel.Core;
using Ellerel.Layout;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using Image = SixLabors.ImageSharp.Image;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Converts supported raster image bytes into the PDF image-XObject data the
/// renderer embeds. The original file bytes are embedded without re-encoding
/// whenever its codec maps onto a PDF filter (JPEG ->DCTDecode) or onto
/// FlateDecode-safe data (non-interlaced gray/RGB/palette PNG without tRNS:
/// IDAT ->Flate with a PNG predictor). Anything else falls back to one RGBA
/// decode pass through ImageSharp and Flate-compresses the RGB channels, with
/// the alpha channel as a separate soft mask when any pixel is not opaque.
/// https://www.w3.org/TR/PNG/
/// https://www.w3.org/Graphics/JPEG/jfif3.pdf
/// </summary>
internal static class PdfImageEncoder
{
    private const byte COLOR_TYPE_GRAY = 0;
    private const byte COLOR_TYPE_RGB = 2;
    private const byte COLOR_TYPE_PALETTE = 3;

    public static PdfImageData Prepare(byte[] data, LayoutBox box, string resourceName)
    {
        return ImageParser.GetFormat(data) == EmbeddedImageFormat.JPEG
            ? PrepareJpeg(data, box, resourceName)
            : PreparePng(data, box, resourceName);
    }

    private static PdfImageData PrepareJpeg(byte[] data, LayoutBox box, string resourceName)
    {
        var info = Image.Identify(data);

        // Only the JPEG header is read via Identify, so pixels are decoded only in the CMYK
        // branch. That branch converts to RGB through DecodeAndSplit rather than keeping the DCT
        // bytes.
        return info.Metadata.GetJpegMetadata().ColorType switch
        {
            // Grayscale and RGB/YCbCr JPEGs map onto PDF DCTDecode's own
            // supported color spaces directly, so the source bytes embed
            // unchanged: no generation loss, far smaller than Flate-of-raw
            JpegColorType.Luminance => new PdfImageData(
                box, resourceName, info.Width, info.Height, data, "/DeviceGray", 8, "/DCTDecode"),
            JpegColorType.Cmyk =>
                DecodeAndSplit(data, box, resourceName),
            _ => new PdfImageData(
                box, resourceName, info.Width, info.Height, data, "/DeviceRGB", 8, "/DCTDecode")
        };
    }

    private static PdfImageData PreparePng(byte[] data, LayoutBox box, string resourceName)
    {
        var png = ParseChunks(data);
        // Interlaced images, any tRNS chunk, and color types outside gray, RGB and palette (such
        // as gray+alpha or RGBA) cannot reuse IDAT and are decoded instead.
        var canReuse = png.InterlaceMethod == 0 && png.Transparency == null &&
                       (png.ColorType is COLOR_TYPE_GRAY or COLOR_TYPE_RGB or COLOR_TYPE_PALETTE);

        if (!canReuse)
            return DecodeAndSplit(data, box, resourceName);

        return png.ColorType switch
        {
            COLOR_TYPE_GRAY => Passthrough(png, box, resourceName, "/DeviceGray", 1),
            COLOR_TYPE_RGB => Passthrough(png, box, resourceName, "/DeviceRGB", 3),
            _ => Passthrough(png, box, resourceName, IndexedColorSpace(png), 1)
        };
    }

    /// <summary>
    /// colors is the number of samples per pixel in the scanline data. A palette image has one
    /// index per pixel, so it passes 1 like gray.
    /// </summary>
    private static PdfImageData Passthrough(
        PngChunks png, LayoutBox box, string resourceName, string colorSpace, int colors)
    {
        // PNG IDAT is zlib-wrapped deflate (FlateDecode's own framing), but
        // its scanlines are filtered: undo the filters with the PDF predictor
        return new PdfImageData(
            box, resourceName, png.Width, png.Height, png.CompressedData,
            colorSpace, png.BitDepth, "/FlateDecode",
            $"<< /Predictor 15 /Colors {colors} /BitsPerComponent {png.BitDepth} /Columns {png.Width} >>");
    }

    /// <summary>
    /// The PLTE body is raw RGB triplets, so its length must be a nonzero multiple of 3. The hival
    /// operand is the largest index, for example 768 bytes → 256 entries → 255.
    /// </summary>
    private static string IndexedColorSpace(PngChunks png)
    {
        if (png.Palette is not { Length: > 0 } palette || palette.Length % 3 != 0)
            throw new InvalidOperationException("Palette PNG is missing a valid PLTE chunk.");

        return $"[/Indexed /DeviceRGB {palette.Length / 3 - 1} <{Convert.ToHexString(palette)}>]";
    }

    /// <summary>
    /// Fallback for any image the PDF filters cannot take as stored. Pixels are decoded once into
    /// separate RGB and alpha planes, both in row-major order.
    /// </summary>
    private static PdfImageData DecodeAndSplit(byte[] data, LayoutBox box, string resourceName)
    {
        using var image = Image.Load<Rgba32>(data);
        var width = image.Width;
        var height = image.Height;
        var rgb = new byte[width * height * 3];
        var alpha = new byte[width * height];
        var hasAlpha = false;

        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);

                for (var x = 0; x < row.Length; x++)
                {
                    var pixel = row[x];
                    // For example, with width 4 the pixel at x=1, y=2 has index 9, so its RGB
                    // bytes sit at 27..29 and its alpha at 9.
                    var index = y * width + x;

                    rgb[index * 3] = pixel.R;
                    rgb[index * 3 + 1] = pixel.G;
                    rgb[index * 3 + 2] = pixel.B;
                    alpha[index] = pixel.A;
                    hasAlpha |= pixel.A != byte.MaxValue;
                }
            }
        });

        return new PdfImageData(
            box,
            resourceName,
            width,
            height,
            PdfSyntax.DeflateCompress(rgb),
            "/DeviceRGB",
            8,
            "/FlateDecode",
            null,
            hasAlpha ? PdfSyntax.DeflateCompress(alpha) : null);
    }

    /// <summary>
    /// Walks the PNG chunk list from just after the 8-byte signature. Header fields come from IHDR,
    /// PLTE and tRNS are kept raw, and every IDAT body is joined into one zlib stream.
    /// </summary>
    private static PngChunks ParseChunks(byte[] data)
    {
        // 33 = 8-byte signature + 4 length + 4 type + 13 IHDR bytes + 4 CRC, the least a file with
        // an IHDR chunk can hold.
        if (data.Length < 33)
            throw new InvalidOperationException("PNG data is too short to contain an IHDR chunk.");

        var width = 0;
        var height = 0;
        var bitDepth = (byte)0;
        var colorType = (byte)0;
        var interlaceMethod = (byte)0;
        byte[]? palette = null;
        byte[]? transparency = null;
        var hasIhdr = false;
        using var compressed = new MemoryStream();
        var offset = 8;

        while (offset + 8 <= data.Length)
        {
            // Chunk lengths are big-endian. A value with the top bit set comes out negative here
            // and is rejected just below.
            var length = (data[offset] << 24) | (data[offset + 1] << 16) |
                         (data[offset + 2] << 8) | data[offset + 3];

            // Each chunk takes 12 bytes beyond its data (length, type, CRC). The sum is done in
            // long so a huge length cannot wrap past the check.
            if (length < 0 || offset + 12L + length > data.Length)
                throw new InvalidOperationException("PNG chunk overruns the file.");

            var type = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
            var body = offset + 8;

            switch (type)
            {
                case "IHDR":
                {
                    if (length != 13)
                        throw new InvalidOperationException("PNG IHDR chunk has invalid length.");

                    width = (data[body] << 24) | (data[body + 1] << 16) | (data[body + 2] << 8) | data[body + 3];
                    height = (data[body + 4] << 24) | (data[body + 5] << 16) | (data[body + 6] << 8) | data[body + 7];
                    bitDepth = data[body + 8];
                    colorType = data[body + 9];
                    // Bytes 10 and 11 (compression and filter method) are not read. Byte 12 is the
                    // interlace method, where 0 means none.
                    interlaceMethod = data[body + 12];
                    hasIhdr = true;
                    break;
                }
                case "PLTE":
                    palette = data[body..(body + length)];
                    break;
                case "tRNS":
                    transparency = data[body..(body + length)];
                    break;
                case "IDAT":
                    // IDAT chunks are split pieces of one deflate stream, so they are joined in
                    // file order.
                    compressed.Write(data, body, length);
                    break;
                case "IEND":
                    // Jumping offset to the end ends the loop, so any bytes after IEND are
                    // ignored.
                    offset = data.Length;
                    continue;
            }

            // Skips the 4-byte CRC after the body. Chunk types with no case here are passed over
            // the same way.
            offset = body + length + 4;
        }

        // A width or height with the top bit set also reads as negative and fails here.
        if (!hasIhdr || width <= 0 || height <= 0)
            throw new InvalidOperationException("PNG is missing a valid IHDR chunk.");

        if (compressed.Length == 0)
            throw new InvalidOperationException("PNG contains no IDAT pixel data.");

        return new PngChunks(width, height, bitDepth, colorType, interlaceMethod,
            compressed.ToArray(), palette, transparency);
    }

    private sealed record PngChunks(
        int Width,
        int Height,
        byte BitDepth,
        byte ColorType,
        byte InterlaceMethod,
        byte[] CompressedData,
        byte[]? Palette,
        byte[]? Transparency);
}

namespace Ellerel.Core;

/// <summary>
/// Static arguments validator for image contracts.
/// </summary>
internal static class ImageArguments
{
    /// <summary>Validates image data alone, where no size or alignment applies.</summary>
    public static void Validate(byte[] data) => Validate(data, null, null, null);

    /// <summary>
    /// Validates image constructor arguments before an Image instance is created.
    /// </summary>
    public static void Validate(byte[] data, float? width, float? height, TextAlignment? alignment)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length == 0) throw new ArgumentException("Image data cannot be empty.", nameof(data));

        // A null width or height passes, since the pattern only matches a value; zero or negative
        // values are rejected so aspect-ratio derivation never divides by zero.
        if (width is <= 0) throw new ArgumentOutOfRangeException(nameof(width), width, "Image width must be positive.");
        if (height is <= 0)
            throw new ArgumentOutOfRangeException(nameof(height), height, "Image height must be positive.");

        // A null alignment is allowed and left for the renderer to resolve; only JUSTIFY is
        // refused because an image has no words to spread.
        if (alignment == TextAlignment.JUSTIFY)
        {
            throw new ArgumentException(
                "Images cannot be justified; use LEFT, CENTER, or RIGHT.",
                nameof(alignment));
        }
    }
}

/// <summary>
/// Draws an embedded raster image (JPEG or PNG). When <see cref="Width"/>/<see cref="Height"/>
/// is null the source pixel dimensions are used; when one is set, the other is derived to keep the aspect ratio; when
/// both are set, the image is stretched.
/// </summary>
public sealed record Image(
    byte[] Data,
    ImageFit Fit = ImageFit.WIDTH,
    float? Width = null,
    float? Height = null,
    TextAlignment? Alignment = null,
    KeepOptions? Keep = null,
    OutlineHeading? Heading = null
) : IElement, IKeepAware, IOutlineAware;

/// <summary>Static image parser utilities.</summary>
internal static class ImageParser
{
    /// <summary>Detect and validate an embeddable image format.</summary>
    public static EmbeddedImageFormat GetFormat(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Anything detected but not JPEG or PNG throws here, so callers that accept other formats
        // must run NormalizeToEmbeddable first.
        return DetectFormat(data) switch
        {
            SixLabors.ImageSharp.Formats.Jpeg.JpegFormat => EmbeddedImageFormat.JPEG,
            SixLabors.ImageSharp.Formats.Png.PngFormat => EmbeddedImageFormat.PNG,
            _ => throw new NotSupportedException("Only JPEG and PNG image formats are supported.")
        };
    }

    /// <summary>Read source dimensions without keeping the decoded image around.</summary>
    public static (int Width, int Height) GetDimensions(byte[] data)
    {
        // Called only for its exception, so unsupported formats fail before Identify reads the
        // header.
        GetFormat(data);
        SixLabors.ImageSharp.IImageInfo info = SixLabors.ImageSharp.Image.Identify(data);
        return (info.Width, info.Height);
    }

    /// <summary>
    /// Normalizes non-embeddable image formats. JPEG and PNG remain untouched; other detected source
    /// formats are converted to PNG.
    /// </summary>
    public static byte[] NormalizeToEmbeddable(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var format = DetectFormat(data);
        // The same array instance is returned for JPEG and PNG, so callers must not assume a copy.
        if (format is SixLabors.ImageSharp.Formats.Jpeg.JpegFormat or SixLabors.ImageSharp.Formats.Png.PngFormat)
            return data;

        // Only formats ImageSharp can both detect and decode reach this point; the full image is
        // decoded and re-encoded as lossless PNG.
        using var image = SixLabors.ImageSharp.Image.Load(data);
        using var stream = new System.IO.MemoryStream();
        image.Save(stream, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
        return stream.ToArray();
    }

    /// <summary>Detect standalone image format from incoming bytes.</summary>
    private static SixLabors.ImageSharp.Formats.IImageFormat DetectFormat(byte[] data)
    {
        // ImageSharp gives null for data it cannot detect; every rejection from this parser
        // surfaces as NotSupportedException.
        return SixLabors.ImageSharp.Image.DetectFormat(data)
            ?? throw new NotSupportedException("The image data is not in a format Ellerel can embed (format detection failed).");
    }
}

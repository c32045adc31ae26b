namespace Ellerel.Core;

/// <summary>
/// A block that draws a vector graphic (SVG)—vector artwork that, unlike a
/// raster image, stays sharp at any size and in PDF. The graphic is
/// interpreted into <see cref="Scene"/>; <see cref="RasterizePng"/> renders
/// it to PNG at a requested size.
/// </summary>
public sealed record VectorGraphic : IElement, IKeepAware, IOutlineAware
{
    /// <param name="data">The SVG document bytes.</param>
    /// <param name="fit">How the graphic is fitted to its bounding box.</param>
    /// <param name="width">Display width in points; <c>null</c> uses the SVG's intrinsic width.</param>
    /// <param name="height">Display height in points; <c>null</c> uses the SVG's intrinsic height.</param>
    /// <param name="alignment">Horizontal placement within the available width.</param>
    /// <param name="intrinsicWidth">The SVG's own width in points.</param>
    /// <param name="intrinsicHeight">The SVG's own height in points.</param>
    /// <param name="scene">The interpreted scene.</param>
    /// <param name="rasterizePng">Renders the scene to PNG at a given width and height.</param>
    internal VectorGraphic(
        byte[] data,
        ImageFit fit,
        float? width,
        float? height,
        TextAlignment? alignment,
        float intrinsicWidth,
        float intrinsicHeight,
        VectorScene scene,
        Func<float, float, byte[]> rasterizePng)
    {
        Data = data;
        Fit = fit;
        Width = width;
        Height = height;
        Alignment = alignment;
        IntrinsicWidth = intrinsicWidth;
        IntrinsicHeight = intrinsicHeight;
        // Scene and RasterizePng are taken as given and not rebuilt, so every output format draws
        // from the same interpreted scene and only calls the rasterizer when it needs a PNG.
        Scene = scene;
        RasterizePng = rasterizePng;
    }

    /// <summary>The SVG document bytes.</summary>
    public byte[] Data { get; }

    /// <summary>How the graphic is fitted to its bounding box.</summary>
    public ImageFit Fit { get; }

    /// <summary>Display width in points; <c>null</c> uses the SVG's intrinsic width.</summary>
    public float? Width { get; }

    /// <summary>Display height in points; <c>null</c> uses the SVG's intrinsic height.</summary>
    public float? Height { get; }

    /// <summary>Horizontal placement within the available width.</summary>
    public TextAlignment? Alignment { get; }

    /// <inheritdoc />
    public KeepOptions? Keep { get; init; }

    /// <inheritdoc />
    public OutlineHeading? Heading { get; init; }

    /// <summary>The SVG's own width in points.</summary>
    internal float IntrinsicWidth { get; }

    /// <summary>The SVG's own height in points.</summary>
    internal float IntrinsicHeight { get; }

    /// <summary>The interpreted vector scene.</summary>
    internal VectorScene Scene { get; }

    /// <summary>Renders the scene to PNG at the given width and height.</summary>
    internal Func<float, float, byte[]> RasterizePng { get; }
}

/// <summary>Validation for vector graphic factory arguments.</summary>
internal static class VectorGraphicArguments
{
    /// <summary>Throws on empty data, non-positive explicit sizes, or a justified alignment.</summary>
    public static void Validate(byte[] data, float? width, float? height, TextAlignment? alignment)
    {
        // The null check comes before the length check so a null array throws
        // ArgumentNullException rather than failing on Length.
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length == 0)
        {
            throw new ArgumentException("SVG data cannot be empty.", nameof(data));
        }

        // A null width passes this pattern, so an omitted size falls back to the SVG's intrinsic
        // width; zero and negative explicit widths are rejected.
        if (width is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), width, "SVG width must be positive.");
        }

        // Same rule as width: null means use the intrinsic height, and only an explicit value of
        // zero or less throws.
        if (height is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), height, "SVG height must be positive.");
        }

        // Justify stretches lines of text to both margins, which has no meaning for a single
        // graphic, so only LEFT, CENTER, RIGHT or null are accepted.
        if (alignment == TextAlignment.JUSTIFY)
        {
            throw new ArgumentException("SVGs cannot be justified; use LEFT, CENTER, or RIGHT.", nameof(alignment));
        }
    }
}

namespace Ellerel.Core;

/// <summary>
/// A semi-transparent element drawn behind the text on a page. Implements
/// <see cref="IElement"/>. Use <see cref="WatermarkBuilder"/> to create one.
/// </summary>
public sealed record Watermark : IElement
{
    /// <summary>The text to repeat. Mutually exclusive with <see cref="ImageData"/> and <see cref="Vector"/> - exactly one of the three must be set (enforced by <see cref="WatermarkBuilder"/>).</summary>
    public string? Text { get; init; }

    /// <summary>The raster image to tile, normalized to an embeddable format by <see cref="ImageParser.NormalizeToEmbeddable"/>, or <see langword="null"/>. Mutually exclusive with <see cref="Text"/> and <see cref="Vector"/>.</summary>
    public byte[]? ImageData { get; init; }

    /// <summary>An already-parsed vector graphic to tile, or <see langword="null"/>. Mutually exclusive with <see cref="Text"/> and <see cref="ImageData"/>.</summary>
    internal VectorGraphic? Vector { get; init; }

    /// <summary>The fill colour. Default medium grey.</summary>
    public Ellerel.Core.Color Color { get; init; } = Core.Colors.Grey.Medium;

    /// <summary>Fill opacity in (0, 1] - kept low (the <see langword="0.15"/> default) so body text stays readable.</summary>
    public float Opacity { get; init; } = 0.15f;

    /// <summary>Text rotation in degrees - default 45.</summary>
    public float Rotation { get; init; } = 45;

    /// <summary>Optional font size override in points, or <see langword="null"/> for the default.</summary>
    public float? FontSize { get; init; }

    /// <summary>Optional font family override, or <see langword="null"/> for the default.</summary>
    public string? FontFamily { get; init; }

    /// <summary>Creates a watermark with the default colour, opacity and rotation.</summary>
    public Watermark() { }
}

/// <summary>
/// Fluent builder for <see cref="Watermark"/>, mirroring
/// <see cref="ImageBlockBuilder"/>.
/// </summary>
public sealed class WatermarkBuilder
{
    private string? _text;
    private byte[]? _imageData;
    private VectorGraphic? _vector;
    private Ellerel.Core.Color _color = Core.Colors.Grey.Medium;
    private float _opacity = 0.15f;
    private float _rotation = 45;
    private float? _fontSize;
    private string? _fontFamily;
    /// <summary>
    /// Tracked separately from the fields because the defaults are valid values, so the builder
    /// can't otherwise tell an explicit call from an untouched default.
    /// </summary>
    private bool _textOptionSet; // set when Color/Rotation/FontSize/FontFamily is used, so Build() can reject them for an image or vector watermark rather than silently ignoring them

    /// <summary>A watermark repeating <paramref name="text"/> (single line).</summary>
    public WatermarkBuilder Text(string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(text);
        // Only line breaks are rejected; other whitespace and control characters pass through.
        if (text.AsSpan().ContainsAny('\n', '\r'))
            throw new ArgumentException("Watermark text must be a single line.", nameof(text));
        _text = text;
        return this;
    }

    /// <summary>A watermark repeating the image in <paramref name="data"/> (raw bytes in any supported raster format).</summary>
    public WatermarkBuilder Image(byte[] data)
    {
        ImageArguments.Validate(data);
        // Validation runs before normalization, so only accepted input is converted, and the
        // stored bytes are the normalized result, not the caller's array.
        _imageData = ImageParser.NormalizeToEmbeddable(data);
        return this;
    }

    /// <summary>A watermark repeating <paramref name="graphic"/>.</summary>
    internal WatermarkBuilder VectorGraphic(VectorGraphic graphic)
    {
        _vector = graphic;
        return this;
    }

    /// <summary>The fill colour - default medium grey.</summary>
    public WatermarkBuilder Color(Ellerel.Core.Color color)
    {
        _color = color;
        _textOptionSet = true;
        return this;
    }

    /// <summary>Fill opacity in (0, 1] - default 0.15.</summary>
    public WatermarkBuilder Opacity(float opacity)
    {
        // Written as a negated range test so NaN also fails, since every comparison with NaN is
        // false.
        if (!(opacity > 0 && opacity <= 1))
            throw new ArgumentOutOfRangeException(nameof(opacity), opacity, "Watermark opacity must be greater than 0 and at most 1.");
        _opacity = opacity;
        return this;
    }

    /// <summary>Text rotation in degrees - default 45.</summary>
    public WatermarkBuilder Rotation(float degrees)
    {
        // C# % keeps the sign of the dividend, so 405 becomes 45 and -405 becomes -45; the result
        // stays within (-360, 360), not [0, 360).
        _rotation = degrees % 360;
        _textOptionSet = true;
        return this;
    }

    /// <summary>Overrides the font size in points.</summary>
    public WatermarkBuilder FontSize(float points)
    {
        // NaN passes this check because NaN <= 0 is false.
        if (points <= 0)
            throw new ArgumentOutOfRangeException(nameof(points), points, "Watermark font size must be greater than zero.");
        _fontSize = points;
        _textOptionSet = true;
        return this;
    }

    /// <summary>Overrides the font family name.</summary>
    public WatermarkBuilder FontFamily(string family)
    {
        ArgumentException.ThrowIfNullOrEmpty(family);
        _fontFamily = family;
        _textOptionSet = true;
        return this;
    }

    /// <summary>
    /// Builds the mutually validated watermark.
    /// </summary>
    internal Watermark Build()
    {
        // Counts the sources set, so none and several both fail. Calling the same source method
        // twice only overwrites it and still counts as one.
        var sourceCount = (_text is null ? 0 : 1) + (_imageData is null ? 0 : 1) + (_vector is null ? 0 : 1);
        if (sourceCount != 1)
            throw new InvalidOperationException("Watermark requires exactly one of Text(...), Image(...), or Svg(...).");
        // Opacity does not set the flag, so it is the one option allowed for image and vector
        // watermarks.
        if (_text is null && _textOptionSet)
            throw new InvalidOperationException("Color, Rotation, FontSize, and FontFamily apply to text watermarks only - remove them or use Text(...) instead of Image(...)/Svg(...).");
        return new Watermark
        {
            Text = _text,
            ImageData = _imageData,
            Vector = _vector,
            Color = _color,
            Opacity = _opacity,
            Rotation = _rotation,
            FontSize = _fontSize,
            FontFamily = _fontFamily,
        };
    }
}

/*
 * Collects a page background (color, linear gradient, image bytes, vector graphic) through chained
 * setters, each storing its value and returning the same builder. Setting one kind never clears
 * another, so several can be combined in one background. The image and the vector share a single
 * fit field. BuildOrEmpty copies every field into a PageBackground, and Build returns null instead
 * when nothing was set.
 */
namespace Ellerel.Core;

public sealed partial class PageBackgroundBuilder
{
    private Color?             _color;
    private LinearGradient?    _gradient;
    private byte[]?            _imageData;
    private VectorGraphic?     _vector;
    /// <summary>
    /// Shared by Image and VectorGraphic, so whichever of them runs last decides the fit.
    /// </summary>
    private PageBackgroundFit  _imageFit;

    internal PageBackgroundBuilder VectorGraphic(VectorGraphic graphic, PageBackgroundFit fit)
    {
        _vector   = graphic;
        _imageFit = fit;
        return this;
    }

    public PageBackgroundBuilder Color(Color color) { _color = color; return this; }

    /// <summary>
    /// Puts the first color at offset 0 and the second at offset 1.
    /// </summary>
    public PageBackgroundBuilder LinearGradient(float angle, Color from, Color to) =>
        LinearGradient(angle, new GradientStop(0, from), new GradientStop(1, to));

    public PageBackgroundBuilder LinearGradient(float angle, params GradientStop[] stops)
    {
        ArgumentNullException.ThrowIfNull(stops);
        if (stops.Length < 2)
            throw new ArgumentException("A linear gradient needs at least two color stops.", nameof(stops));
        for (int i = 0; i < stops.Length; i++)
        {
            // NaN fails every comparison, so the range pattern alone would let it through.
            if (stops[i].Offset is < 0 or > 1 || float.IsNaN(stops[i].Offset))
                throw new ArgumentOutOfRangeException(nameof(stops), stops[i].Offset, "Gradient stop offsets must be between 0 and 1.");
            // Equal neighbouring offsets are allowed; only a decrease throws.
            if (i > 0 && stops[i].Offset < stops[i - 1].Offset)
                throw new ArgumentException("Gradient stop offsets must be in non-descending order.", nameof(stops));
        }

        // The spread copies the stops, so later edits to the caller's array don't reach the
        // gradient.
        _gradient = new LinearGradient(angle, [.. stops]);
        return this;
    }

    public PageBackgroundBuilder Image(byte[] data, PageBackgroundFit fit = PageBackgroundFit.COVER)
    {
        // Validation runs before any field is assigned, so bad data throws and leaves the builder
        // unchanged.
        ImageArguments.Validate(data, null, null, null);
        _imageData = ImageParser.NormalizeToEmbeddable(data);
        _imageFit  = fit;
        return this;
    }

    /// <summary>Everything set so far; empty when nothing was.</summary>
    internal PageBackground BuildOrEmpty() => new()
    {
        Color = _color,
        Gradient = _gradient,
        ImageData = _imageData,
        Vector = _vector,
        ImageFit = _imageFit,
    };

    internal PageBackground? Build()
    {
        var bg = BuildOrEmpty();
        // An ImageFit with no color, gradient, image or vector still counts as empty, so this
        // returns null.
        return bg.IsEmpty ? null : bg;
    }
}

/*
 * Turns a VectorScene into the content stream and resource lists of a PDF form XObject.
 * CollectAlphas is a pre-pass that gathers each translucent brush alpha byte, so the caller can
 * create ExtGState names before Emit runs. Emit walks the ops in order, drawing fills and strokes
 * inside their own save/restore so alpha, colour and clip don't leak into later ops. It also
 * records which alphas and shadings were actually used. The shadings list and the
 * dictionary-to-name map are shared across calls and only grow, so identical gradients reuse one
 * shading.
 */
using Ellerel.Core;

namespace Ellerel.Renderers.Pdf;

internal static class VectorScenePdfEmitter
{
    /// <summary>
    /// Clamps to [0, 1] before scaling, then rounds: 0.5 gives 127.5, which rounds to 128, and 1.2
    /// clamps to 255.
    /// </summary>
    public static byte ToAlphaByte(float alpha)
    {
        return (byte)MathF.Round(Math.Clamp(alpha, 0f, 1f) * 255f);
    }

    /// <summary>
    /// Must run with the same alphaMultiplier that Emit gets later, or the rounded bytes differ and
    /// ApplyAlpha finds no ExtGState name for them.
    /// </summary>
    public static void CollectAlphas(VectorScene scene, float alphaMultiplier, ISet<byte> alphas)
    {
        foreach (var op in scene.Ops)
        {
            var brush = op switch
            {
                VectorFillOp fill => fill.Brush,
                VectorStrokeOp stroke => stroke.Brush,
                _ => null,
            };

            if (brush is not null)
            {
                var alphaByte = ToAlphaByte(brush.Alpha * alphaMultiplier);
                // A byte of 255 needs no ExtGState, so opaque brushes add nothing here.
                if (alphaByte < 255)
                {
                    alphas.Add(alphaByte);
                }
            }
        }
    }

    /// <summary>
    /// Appends new shadings to shadings and shadingNamesByDictionary; the returned alpha and
    /// shading lists are ascending because both sets are sorted.
    /// </summary>
    public static PdfFormXObjectData Emit(
        VectorScene scene,
        string resourceName,
        IReadOnlyDictionary<byte, string> extGStateNames,
        List<PdfShadingData> shadings,
        Dictionary<string, string> shadingNamesByDictionary,
        float alphaMultiplier = 1f)
    {
        var writer = new PdfPathStreamWriter();
        var usedAlphas = new SortedSet<byte>();
        var usedShadingIndices = new SortedSet<int>();
        // Vector scenes are authored in a top-left/y-down coordinate space, while PDF form
        // XObjects are bottom-left/y-up. Flip the scene once so every drawn operator below can
        // keep its natural top-left coordinates.
        writer.Concat(1, 0, 0, -1, 0, scene.Height);

        foreach (var op in scene.Ops)
        {
            // Op types not matched below are ignored.
            switch (op)
            {
                case VectorSaveOp:
                    writer.Save();
                    break;
                case VectorRestoreOp:
                    writer.Restore();
                    break;
                case VectorConcatOp concat:
                    writer.Concat(concat.A, concat.B, concat.C, concat.D, concat.E, concat.F);
                    break;
                // A clip is not wrapped in its own save, so it stays in force until a later
                // VectorRestoreOp.
                case VectorClipOp clip:
                    writer.AppendPath(clip.Path);
                    writer.Clip(clip.Path.EvenOdd);
                    break;
                case VectorFillOp fill:
                    EmitFill(writer, fill, alphaMultiplier, extGStateNames, usedAlphas, shadings, shadingNamesByDictionary, usedShadingIndices, scene);
                    break;
                case VectorStrokeOp stroke:
                    EmitStroke(writer, stroke, alphaMultiplier, extGStateNames, usedAlphas);
                    break;
            }
        }

        return new PdfFormXObjectData(
            resourceName,
            scene.Width,
            scene.Height,
            writer.ToString(),
            [.. usedAlphas],
            [.. usedShadingIndices]);
    }

    private static void EmitFill(
        PdfPathStreamWriter writer,
        VectorFillOp fill,
        float alphaMultiplier,
        IReadOnlyDictionary<byte, string> extGStateNames,
        SortedSet<byte> usedAlphas,
        List<PdfShadingData> shadings,
        Dictionary<string, string> shadingNamesByDictionary,
        SortedSet<int> usedShadingIndices,
        VectorScene scene)
    {
        var alpha = ToAlphaByte(fill.Brush.Alpha * alphaMultiplier);
        // A fully transparent fill is skipped before any state change, so its gradient is never
        // registered as a shading either.
        if (alpha == 0)
        {
            return;
        }

        writer.Save();
        ApplyAlpha(writer, alpha, extGStateNames, usedAlphas);

        switch (fill.Brush)
        {
            case VectorSolidBrush solid:
                writer.SetFillColor(solid.Color);
                writer.AppendPath(fill.Path);
                writer.FillPath(fill.Path.EvenOdd);

                break;

            case VectorGradientBrush gradientBrush:
                // Order matters: the clip is set in scene space first, so the local matrix moves
                // only the shading and not the clip region. The save at the start of this method
                // keeps that clip from reaching later ops.
                var gradient = scene.Gradients[gradientBrush.GradientIndex];
                var shadingName = ResolveShadingName(gradient, shadings, shadingNamesByDictionary, usedShadingIndices);
                writer.AppendPath(fill.Path);
                writer.Clip(fill.Path.EvenOdd);
                if (gradient.LocalMatrix is { } local)
                {
                    writer.Concat(local.A, local.B, local.C, local.D, local.E, local.F);
                }

                writer.PaintShading(shadingName);
                break;
        }

        writer.Restore();
    }

    private static void EmitStroke(
        PdfPathStreamWriter writer,
        VectorStrokeOp stroke,
        float alphaMultiplier,
        IReadOnlyDictionary<byte, string> extGStateNames,
        SortedSet<byte> usedAlphas)
    {
        // Strokes whose brush is not solid, such as gradient brushes, are not drawn.
        if (stroke.Brush is not VectorSolidBrush brush)
        {
            return;
        }

        var alpha = ToAlphaByte(brush.Alpha * alphaMultiplier);
        if (alpha == 0)
        {
            return;
        }

        writer.Save();
        ApplyAlpha(writer, alpha, extGStateNames, usedAlphas);
        writer.SetStrokeColor(brush.Color);
        writer.SetStrokeState(stroke.StrokeWidth, stroke.Cap, stroke.Join, stroke.MiterLimit);
        // A null or empty interval list leaves whatever dash the enclosing graphics state holds.
        if (stroke.DashIntervals is { Count: > 0 })
        {
            writer.SetDash(stroke.DashIntervals, stroke.DashPhase);
        }

        writer.AppendPath(stroke.Path);
        writer.StrokePath();
        writer.Restore();
    }

    private static void ApplyAlpha(
        PdfPathStreamWriter writer,
        byte alpha,
        IReadOnlyDictionary<byte, string> extGStateNames,
        SortedSet<byte> usedAlphas)
    {
        // An alpha with no registered name emits no ExtGState, so the op draws under the enclosing
        // state's alpha.
        if (alpha >= 255 || !extGStateNames.TryGetValue(alpha, out var name))
        {
            return;
        }

        writer.ApplyExtGState(name);
        usedAlphas.Add(alpha);
    }

    private static string ResolveShadingName(
        VectorGradient gradient,
        List<PdfShadingData> shadings,
        Dictionary<string, string> shadingNamesByDictionary,
        SortedSet<int> usedShadingIndices)
    {
        var dictionary = PdfShadingBuilder.BuildVectorDictionary(gradient);
        // The key is the built dictionary text, so two gradients that serialize the same way share
        // one name.
        if (!shadingNamesByDictionary.TryGetValue(dictionary, out var name))
        {
            name = $"/Sh{shadings.Count}";
            shadings.Add(new PdfShadingData(name, dictionary));
            shadingNamesByDictionary[dictionary] = name;
        }

        // Names have the form "/Sh" plus the index into shadings, so the digits after the third
        // character give that index back: "/Sh4" yields 4.
        usedShadingIndices.Add(int.Parse(name.AsSpan(3), System.Globalization.CultureInfo.InvariantCulture));
        return name;
    }
}

using System.Runtime.CompilerServices;

namespace Ellerel.Core;

/// <summary>Fluent builder for the items of a <see cref="DocRow"/>.</summary>
public sealed class DocRowBuilder
{
    private readonly List<DocRowItem> _items = [];

    /// <summary>Adds an item <paramref name="width"/> points wide.</summary>
    public DocRowBuilder FixedItem(float width, Action<ParagraphBuilder> configure,
        [CallerFilePath] string? sourceFile = null, [CallerLineNumber] int sourceLine = 0)
        => Add(DocRowItemSizing.FIXED, width, configure, sourceFile, sourceLine);

    /// <summary>Adds an item that takes its <paramref name="value"/> share of the width the fixed items leave.</summary>
    public DocRowBuilder RelativeItem(Action<ParagraphBuilder> configure, float value = 1,
        [CallerFilePath] string? sourceFile = null, [CallerLineNumber] int sourceLine = 0)
        => Add(DocRowItemSizing.RELATIVE, value, configure, sourceFile, sourceLine);

    private DocRowBuilder Add(DocRowItemSizing sizing, float value, Action<ParagraphBuilder> configure, string? sourceFile, int sourceLine)
    {
        ArgumentNullException.ThrowIfNull(configure);
        ParagraphBuilder paragraph = new();
        configure(paragraph);
        DocRowItem item = new(paragraph.Build(), sizing, value);
        _items.Add(item);
        SourceCapture.Register(item, sourceFile, sourceLine);
        return this;
    }

    /// <summary>Items are copied so later calls do not change a built row.</summary>
    internal DocRow Build() => new([.. _items]);
}

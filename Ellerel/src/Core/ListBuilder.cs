using System.Runtime.CompilerServices;

namespace Ellerel.Core;

/// <summary>Fluent builder for an ordered or unordered <see cref="DocList"/> of rich items.</summary>
public sealed class ListBuilder
{
    private ListKind _kind;
    private ListNumberFormat? _format;
    private int? _start;
    private float? _indentWidth;
    private string? _bullet;
    private readonly List<ListItem> _items = new();

    public ListBuilder Kind(ListKind kind)
    {
        _kind = kind;
        return this;
    }

    public ListBuilder Format(ListNumberFormat format)
    {
        _format = format;
        return this;
    }

    public ListBuilder Start(int start)
    {
        // Zero is allowed as a starting number; only negatives are rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(start);
        _start = start;
        return this;
    }

    public ListBuilder IndentWidth(float width)
    {
        // A zero indent would collapse nesting levels, so only strictly positive widths are kept.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        _indentWidth = width;
        return this;
    }

    public ListBuilder Bullet(string bullet)
    {
        ArgumentException.ThrowIfNullOrEmpty(bullet);
        _bullet = bullet;
        return this;
    }

    /// <summary>
    /// Adds a plain-text item. When <paramref name="children"/> is supplied, a nested sub-<see cref="DocList"/> is
    /// built and attached as the item's <see cref="ListItem.Children">children</see>.
    /// </summary>
    public ListBuilder Item(string text, Action<ListBuilder>? children = null,
        [CallerFilePath] string? sourceFile = null, [CallerLineNumber] int sourceLine = 0)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The empty string is accepted as item text; only null is rejected.
        var item = new ListItem(new Paragraph([new Text(text)]), BuildChildren(children));
        _items.Add(item);
        // Registered after the item is added, so the recorded call site points at the user's Item
        // call, not this builder.
        SourceCapture.Register(item, sourceFile, sourceLine);
        return this;
    }

    /// <summary>
    /// Adds a rich item whose content paragraph is composed by <paramref name="configure"/>. When
    /// <paramref name="children"/> is supplied, a nested sub-<see cref="DocList"/> is attached.
    /// </summary>
    public ListBuilder Item(Action<ParagraphBuilder> configure, Action<ListBuilder>? children = null,
        [CallerFilePath] string? sourceFile = null, [CallerLineNumber] int sourceLine = 0)
    {
        ArgumentNullException.ThrowIfNull(configure);
        ParagraphBuilder paragraph = new();
        // The paragraph is built after configure returns, so any settings made later on the same
        // builder are ignored.
        configure(paragraph);
        ListItem item = new(paragraph.Build(), BuildChildren(children));
        _items.Add(item);
        SourceCapture.Register(item, sourceFile, sourceLine);
        return this;
    }

    private static DocList? BuildChildren(Action<ListBuilder>? children)
    {
        // Without a children callback the item has no nested list rather than an empty one.
        if (children == null) return null;
        ListBuilder builder = new();
        // Each nesting level gets a fresh builder, so kind, format and bullet are not inherited
        // from the parent list.
        children(builder);
        return builder.Build();
    }

    /// <summary>
    /// Unset options stay null so the renderer applies its defaults; items are copied so later Item
    /// calls do not change a built list.
    /// </summary>
    internal DocList Build() => new(_kind, _items.ToArray(), _format, _start, _indentWidth, _bullet);
}

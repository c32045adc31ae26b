/*
 * Turns document-model styles into CSS declaration strings and gives each distinct string a short
 * class name, collecting one rule per class for the stylesheet. Each public Get method builds its
 * declarations in a fixed property order through Append and hands them to Intern with its own
 * prefix and counter, so equal inputs always yield the same class. Rules grows in first-use order,
 * so it is complete only after every element has asked for its classes. An empty declaration set
 * maps to no class, and HtmlWriter then leaves the attribute out of the tag.
 */
namespace Ellerel.Renderers.Html;

/// <summary>
/// Interns CSS declaration strings into reusable classes.
/// </summary>
/// <remarks>
/// Interning by canonical declaration string deduplicates at the semantic level:
/// two distinct elements that produce byte-identical declarations collapse into
/// one class. No identifier derived from runtime object identity or allocation
/// order is used anywhere.
/// </remarks>
internal sealed class HtmlStyleRegistry
{
    /// <summary>
    /// Stylesheet rules in the order their classes were first created, each of the form
    /// .name{declarations}.
    /// </summary>
    private readonly List<string> _rules = new();
    /// <summary>
    /// Keyed by prefix as well as declarations, so identical declarations requested by two
    /// different kinds of element still get two classes, one per prefix.
    /// </summary>
    private readonly Dictionary<(string Prefix, string Declarations), string> _byDeclarations = new();
    /// <summary>
    /// One counter per prefix; each numbers only the classes of its own kind.
    /// </summary>
    private int _text, _paragraph, _cell, _column, _rowItem, _list, _image, _line, _keep, _watermark;
    private int _heading, _tocList, _footnotes, _footnoteList;

    public IReadOnlyList<string> Rules => _rules;

    /// <summary>Returns the class for a declaration set, or <c>null</c> for empty sets.</summary>
    private string? Intern(string prefix, ref int counter, string declarations)
    {
        if (declarations.Length == 0)
            return null;

        if (_byDeclarations.TryGetValue((prefix, declarations), out var existing))
            return existing;

        // Pre-increment makes the first class of a prefix end in 1, e.g. pp-t1, then pp-t2 for the
        // next new declaration set.
        var name = prefix + ++counter;
        _byDeclarations[(prefix, declarations)] = name;
        // The tripled braces yield literal braces around the declarations, so a rule reads like
        // .pp-t1{font-style:italic}.
        _rules.Add($".{name}{{{declarations}}}");
        return name;
    }

    public string? GetRunClass(Core.TextStyle? style)
    {
        // A missing style has no declarations, so it shortcuts to no class.
        if (style is null)
            return null;

        var declarations = new System.Text.StringBuilder();

        if (style.FontFamily is { Length: > 0 })
            Append(declarations, "font-family", HtmlConversions.FontFamily(style.FontFamily));
        if (style.FontSize is { } fontSize)
            Append(declarations, "font-size", HtmlConversions.Length(fontSize));
        // The invariant culture keeps the numeric weight independent of the machine's culture
        // settings.
        if (style.FontWeight is { } weight)
            Append(declarations, "font-weight", ((int)weight).ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (style.Italic is { } italic)
            Append(declarations, "font-style", italic ? "italic" : "normal");

        // Only an explicit true counts; null and false both leave text-decoration out.
        bool underline = style.Underline == true;
        bool strikethrough = style.Strikethrough == true;
        // Both lines share one text-decoration value because two separate text-decoration
        // declarations would leave only the last in effect.
        if (underline || strikethrough)
        {
            Append(declarations, "text-decoration",
                underline && strikethrough ? "underline line-through" :
                underline ? "underline" : "line-through");
        }

        if (style.Color is { } color)
            Append(declarations, "color", HtmlConversions.Css(color));
        if (style.LetterSpacing is { } letterSpacing)
            Append(declarations, "letter-spacing", HtmlConversions.Length(letterSpacing));

        // A style whose properties are all null, or whose decoration flags are false, yields an
        // empty string here and therefore no class.
        return Intern("pp-t", ref _text, declarations.ToString());
    }

    public string? GetParagraphClass(
        Core.ParagraphStyle? style,
        Core.TextAlignment? alignment,
        bool isFirstGroup,
        bool isLastGroup)
    {
        // Unlike the run and cell methods, a null style still reaches the alignment step below, so
        // alignment alone can produce a class.
        var declarations = new System.Text.StringBuilder();

        if (style is not null)
        {
            // Spacing before and the first-line indent apply only to the first group, spacing
            // after only to the last, so inner groups carry neither.
            if (isFirstGroup && style.SpacingBefore is { } spacingBefore)
                Append(declarations, "margin-top", HtmlConversions.Length(spacingBefore));
            if (isLastGroup && style.SpacingAfter is { } spacingAfter)
                Append(declarations, "margin-bottom", HtmlConversions.Length(spacingAfter));
            if (style.LineSpacing is { } lineSpacing)
                Append(declarations, "line-height", HtmlConversions.Number(lineSpacing));
            if (style.IndentLeft is { } indentLeft)
                Append(declarations, "margin-left", HtmlConversions.Length(indentLeft));
            if (style.IndentRight is { } indentRight)
                Append(declarations, "margin-right", HtmlConversions.Length(indentRight));
            if (isFirstGroup && style.IndentFirstLine is { } firstLine)
                Append(declarations, "text-indent", HtmlConversions.Length(firstLine));
            if (style.BackgroundColor is { } background)
                Append(declarations, "background-color", HtmlConversions.Css(background));
        }

        if (HtmlConversions.TextAlign(alignment) is { } textAlign)
            Append(declarations, "text-align", textAlign);

        return Intern("pp-p", ref _paragraph, declarations.ToString());
    }

    public string? GetCellClass(Core.CellStyle? style)
    {
        if (style is null)
            return null;

        var declarations = new System.Text.StringBuilder();

        // Four values in top, right, bottom, left order, the order the CSS padding shorthand
        // expects.
        if (style.Padding is { } padding)
        {
            Append(declarations, "padding",
                HtmlConversions.Length(padding.Top) + " " +
                HtmlConversions.Length(padding.Right) + " " +
                HtmlConversions.Length(padding.Bottom) + " " +
                HtmlConversions.Length(padding.Left));
        }

        if (style.Border is { } border)
        {
            // One color and one line style serve all four sides; a border without its own color is
            // drawn black.
            var color = HtmlConversions.Css(border.Color ?? Core.Colors.Black);
            var lineStyle = HtmlConversions.BorderStyle(border.Style);
            // Sides are written in a fixed order and each is skipped when its width is zero or
            // less, so a border with no positive side adds nothing.
            AppendBorder(declarations, "border-left", border.Left, lineStyle, color);
            AppendBorder(declarations, "border-top", border.Top, lineStyle, color);
            AppendBorder(declarations, "border-right", border.Right, lineStyle, color);
            AppendBorder(declarations, "border-bottom", border.Bottom, lineStyle, color);
        }

        if (style.BackgroundColor is { } background)
            Append(declarations, "background-color", HtmlConversions.Css(background));
        if (HtmlConversions.TextAlign(style.HorizontalAlignment) is { } textAlign)
            Append(declarations, "text-align", textAlign);
        if (HtmlConversions.VerticalAlign(style.VerticalAlignment) is { } verticalAlign)
            Append(declarations, "vertical-align", verticalAlign);

        return Intern("pp-c", ref _cell, declarations.ToString());
    }

    public string GetColumnClass(float width)
    {
        var declarations = new System.Text.StringBuilder();
        Append(declarations, "width", HtmlConversions.Length(width));
        // A width always produces a declaration, so Intern cannot return null here, which the
        // null-forgiving operator relies on.
        return Intern("pp-cw", ref _column, declarations.ToString())!;
    }

    public string GetRowItemClass(Core.DocRowItem item)
    {
        var declarations = new System.Text.StringBuilder();

        // A FIXED item neither grows nor shrinks and takes its value as a length; any other item
        // uses its value as a grow factor over a zero basis, so free space is shared in
        // proportion, e.g. values 1 and 2 take one third and two thirds of the row.
        var flexBasis = item.Sizing == Core.DocRowItemSizing.FIXED
            ? "0 0 " + HtmlConversions.Length(item.Value)
            : HtmlConversions.Number(item.Value) + " 1 0";

        Append(declarations, "flex", flexBasis);

        // Lets flex items shrink below their content width so wide images and
        // long words cannot push the row past its set width.
        Append(declarations, "min-width", "0");

        return Intern("pp-ri", ref _rowItem, declarations.ToString())!;
    }

    public string? GetListClass(Core.DocList list)
    {
        var declarations = new System.Text.StringBuilder();

        // With no style type and no indent width the string stays empty and the list gets no
        // class.
        if (HtmlConversions.ListStyleType(list) is { } styleType)
            Append(declarations, "list-style-type", styleType);
        if (list.IndentWidth is { } indentWidth)
            Append(declarations, "padding-left", HtmlConversions.Length(indentWidth));

        return Intern("pp-l", ref _list, declarations.ToString());
    }

    public string GetImageClass(float width, float height, Core.TextAlignment? alignment)
    {
        // Sizes go straight into the class, so every distinct width, height and alignment
        // combination gets its own rule.
        var declarations = new System.Text.StringBuilder();
        Append(declarations, "width", HtmlConversions.Length(width));
        Append(declarations, "height", HtmlConversions.Length(height));
        AppendBlockAlignment(declarations, alignment);
        return Intern("pp-im", ref _image, declarations.ToString())!;
    }

    public string GetLineClass(Core.HorizontalLine line, float width, float contentWidth)
    {
        var declarations = new System.Text.StringBuilder();
        Append(declarations, "border-top",
            HtmlConversions.Length(line.Thickness) + " " +
            HtmlConversions.BorderStyle(line.Style) + " " +
            HtmlConversions.Css(line.Color ?? Core.Colors.Black));

        // A line at least as wide as the content area gets no width and no alignment, so it fills
        // its container; only shorter lines are sized and placed.
        if (width < contentWidth)
        {
            Append(declarations, "width", HtmlConversions.Length(width));
            AppendBlockAlignment(declarations, line.Alignment);
        }

        return Intern("pp-hr", ref _line, declarations.ToString())!;
    }

    public string? GetKeepClass(Core.KeepOptions? keep)
    {
        // With neither flag set there is nothing to express, so no class.
        if (keep is null || (!keep.Together && !keep.WithNext))
            return null;

        var declarations = new System.Text.StringBuilder();

        if (keep.Together)
        {
            // Each rule is written under both the break-* property and the older page-break-*
            // property.
            Append(declarations, "break-inside", "avoid");
            Append(declarations, "page-break-inside", "avoid");
        }
        if (keep.WithNext)
        {
            Append(declarations, "break-after", "avoid");
            Append(declarations, "page-break-after", "avoid");
        }

        return Intern("pp-k", ref _keep, declarations.ToString());
    }

    /// <summary>
    /// These methods pass fixed strings, so each is interned once and every later call returns the
    /// same class.
    /// </summary>
    public string GetHeadingResetClass()
        => Intern("pp-h", ref _heading, "margin:0;padding:0;font-size:inherit;font-weight:inherit;line-height:inherit;white-space:pre-wrap")!;

    public string GetTocListClass(float indentPerLevel, bool nested)
        => Intern("pp-tl", ref _tocList, nested
            ? "list-style:none;margin:0;padding-left:" + HtmlConversions.Length(indentPerLevel)
            : "list-style:none;margin:0;padding-left:0")!;

    public string GetFootnotesClass()
        => Intern("pp-fn", ref _footnotes, "margin-top:1.5em;border-top:1px solid currentColor;padding-top:0.5em;")!;

    public string GetFootnoteListClass()
        => Intern("pp-fnl", ref _footnoteList, "margin:0;padding-left:1.5em")!;

    /// <summary>
    /// Watermarks are styled by a page-derived declaration set that cannot be
    /// expressed as one shared rule, so the caller supplies the complete set.
    /// </summary>
    public string GetWatermarkClass(string declarations)
        => Intern("pp-wm", ref _watermark, declarations)!;

    private static void AppendBorder(System.Text.StringBuilder builder, string property, float width, string style, string color)
    {
        // A zero or negative width drops the side entirely rather than writing a zero-width
        // border.
        if (width <= 0f)
            return;

        Append(builder, property, HtmlConversions.Length(width) + " " + style + " " + color);
    }

    /// <summary>
    /// Centers or right-aligns a block element. Alignments with no meaning for a
    /// block element are ignored.
    /// </summary>
    private static void AppendBlockAlignment(System.Text.StringBuilder builder, Core.TextAlignment? alignment)
    {
        // CENTER sets both horizontal margins to auto, RIGHT only the left one; any other value,
        // including null, adds nothing.
        switch (alignment)
        {
            case Core.TextAlignment.CENTER:
                Append(builder, "margin-left", "auto");
                Append(builder, "margin-right", "auto");
                break;
            case Core.TextAlignment.RIGHT:
                Append(builder, "margin-left", "auto");
                break;
        }
    }

    private static void Append(System.Text.StringBuilder builder, string property, string value)
    {
        // Semicolons go only between declarations, never after the last, so the same properties
        // always give byte-identical strings for interning.
        if (builder.Length > 0)
            builder.Append(';');
        builder.Append(property).Append(':').Append(value);
    }
}

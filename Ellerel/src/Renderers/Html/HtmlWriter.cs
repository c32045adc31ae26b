/*
 * Appends HTML into one StringBuilder: tags with attributes, escaped text and unescaped markup
 * through Raw, with ToString returning everything written so far. Callers must match each Open
 * with a Close of the same tag.
 */
namespace Ellerel.Renderers.Html;

/// <summary>
/// Small string builder for emitting well-nested HTML.
/// </summary>
internal sealed class HtmlWriter
{
    private readonly System.Text.StringBuilder _builder = new();

    public void Open(string tag, params (string Name, string? Value)[] attributes)
    {
        _builder.Append('<').Append(tag);
        AppendAttributes(attributes);
        _builder.Append('>');
    }

    public void Void(string tag, params (string Name, string? Value)[] attributes)
    {
        _builder.Append('<').Append(tag);
        AppendAttributes(attributes);
        _builder.Append(" />");
    }

    public void Close(string tag) => _builder.Append("</").Append(tag).Append('>');

    public void Text(string content)
    {
        // "\r\n" is listed first so a CRLF pair counts as one break rather than two; every line
        // after the first is preceded by a br.
        var lines = content.Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
                _builder.Append("<br />");
            _builder.Append(HtmlEscape.Text(lines[i]));
        }
    }

    public void Raw(string markup) => _builder.Append(markup);

    public void Line() => _builder.Append('\n');

    public override string ToString() => _builder.ToString();

    private void AppendAttributes((string Name, string? Value)[] attributes)
    {
        foreach (var (name, value) in attributes)
        {
            // A null value omits the attribute, letting callers pass optional attributes such as
            // colspan inline.
            if (value is null)
                continue;

            _builder.Append(' ').Append(name).Append("=\"").Append(HtmlEscape.Attribute(value)).Append('"');
        }
    }
}

namespace Ellerel.Core;

/// <summary>
/// Hyperlink element: visible text that links to <see cref="Url"/>.
/// </summary>
/// <param name="Content">Visible link text.</param>
/// <param name="Url">URI the link points to.</param>
/// <param name="Style">Optional style override.</param>
/// <param name="Inline">Inline flag kept on the element.</param>
public sealed record TextLink(string Content, string Url, TextStyle? Style = null, bool Inline = false) : IElement;

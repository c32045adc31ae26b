namespace Ellerel.Core;

/// <summary>Plain text element.</summary>
/// <param name="Content">Text drawn at layout time.</param>
/// <param name="Style">Optional style override.</param>
/// <param name="Inline">Inline flag kept on the element.</param>
public sealed record Text(string Content, TextStyle? Style = null, bool Inline = false) : IElement;

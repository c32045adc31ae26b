using Ellerel.Core;

namespace Ellerel.Layout;

/// <summary>Represents styled text awaiting line or glyph-run shaping.</summary>
internal sealed record InlineRun(IElement Source, string Text, TextStyle Style, bool Inline = false);

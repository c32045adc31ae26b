/*
 * A placed text cell with its source element and optional paragraph style.
 */
using Ellerel.Core;

namespace Ellerel.Renderers.Shared;

internal sealed record LayoutCell(float X, float Y, float Width, float Height, string Value, IElement SourceElement, ParagraphStyle? ParagraphStyle = null);

using System;
using System.Collections.Generic;
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Renderers.Html;

/// <summary>Shared render inputs that would otherwise travel separately through every method.</summary>
/// <param name="RenderDate">The resolved <c>PAGE</c>/<c>DATE</c> value.</param>
/// <param name="ContentWidth">The current section's text-area width, in points.</param>
/// <param name="ImageBoxes">Element-to-box mapping for resolving image sizes.</param>
/// <param name="HeadingIds">Element-to-id mapping for internal anchors.</param>
/// <param name="Headings">Outline collected in document order.</param>
/// <param name="FootnoteNumbers">Element-to-number mapping for inline markers.</param>
internal sealed record HtmlRenderContext(
    DateTimeOffset RenderDate,
    float ContentWidth,
    IReadOnlyDictionary<IElement, LayoutBox> ImageBoxes,
    IReadOnlyDictionary<IElement, string> HeadingIds,
    IReadOnlyList<OutlineTarget> Headings,
    IReadOnlyDictionary<IElement, int> FootnoteNumbers);

/*
 * A paragraph: child elements plus optional style, keep options and outline heading, each null by
 * default.
 */
namespace Ellerel.Core;

public sealed record Paragraph(
    IReadOnlyList<IElement>  Children,
    ParagraphStyle?          Style   = null,
    KeepOptions?             Keep    = null,
    OutlineHeading?          Heading = null) : IContainerElement, IKeepAware, IOutlineAware;

/*
 * Groups an ordered list of child elements into one container element.
 */
namespace Ellerel.Core;

public sealed record PageBand(IReadOnlyList<IElement> Children) : IContainerElement;

/*
 * Marks a page break: an element that carries no data.
 */
namespace Ellerel.Core;

public sealed record PageBreak : IElement;

/*
 * IElement marks document content; the derived interfaces add keep options, an outline heading or
 * children.
 */
namespace Ellerel.Core;

public interface IElement;

public interface IKeepAware : IElement
{
    public KeepOptions Keep { get; }
}

public interface IOutlineAware : IElement
{
    public OutlineHeading? Heading { get; }
}

public interface IContainerElement : IElement
{
    public IReadOnlyList<IElement> Children { get; }
}

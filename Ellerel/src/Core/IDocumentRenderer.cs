/*
 * Contract for rendering a Document straight to a byte array.
 */
namespace Ellerel.Core;

public interface IDocumentRenderer
{
    byte[] Render(Document document);
}

/*
 * Contract for turning a Document into a root LayoutBox tree.
 */
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Abstractions;

interface ILayoutEngine
{
    LayoutBox Layout(Document document);
}

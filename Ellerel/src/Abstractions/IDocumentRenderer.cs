/*
 * Generic renderer contract that turns a laid-out document of one type into a result of another.
 */
using Ellerel.Core;
using Ellerel.Layout;

namespace Ellerel.Abstractions;

interface IDocumentRenderer<in TLayoutDocument, out TResult>
{
    TResult Render(TLayoutDocument document);
}

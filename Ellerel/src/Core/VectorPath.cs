/*
 * Holds a path as its verb list plus an even-odd fill flag.
 */
namespace Ellerel.Core;

internal sealed record VectorPath(
    IReadOnlyList<VectorPathVerb> Verbs,
    bool EvenOdd);

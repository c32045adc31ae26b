/*
 * Internal line-join choices; an unset value defaults to MITER, value zero.
 */
namespace Ellerel.Core
{
    internal enum VectorLineJoin
    {
        MITER,
        ROUND,
        BEVEL
    }
}

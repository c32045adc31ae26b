/*
 * Internal line-cap choices; an unset value defaults to BUTT, value zero.
 */
namespace Ellerel.Core
{
    internal enum VectorLineCap
    {
        BUTT,
        ROUND,
        SQUARE
    }
}

/*
 * Four text alignments; an unset value defaults to LEFT, value zero.
 */
namespace Ellerel.Core
{
    public enum TextAlignment
    {
        LEFT,
        CENTER,
        RIGHT,
        JUSTIFY
    }
}

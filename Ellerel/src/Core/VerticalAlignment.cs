/*
 * Three vertical positions; an unset value defaults to TOP, value zero.
 */
namespace Ellerel.Core
{
    public enum VerticalAlignment
    {
        TOP,
        MIDDLE,
        BOTTOM
    }
}

/*
 * Three direction choices; an unset value defaults to AUTO, value zero.
 */
namespace Ellerel.Core
{
    public enum TextDirection
    {
        AUTO,
        LEFT_TO_RIGHT,
        RIGHT_TO_LEFT
    }
}

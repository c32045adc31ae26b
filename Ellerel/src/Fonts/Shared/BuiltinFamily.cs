/*
 * Internal choice of three families; an unset value defaults to SANS.
 */
namespace Ellerel.Fonts.Shared
{
    internal enum BuiltinFamily
    {
        SANS,
        SERIF,
        MONO
    }
}

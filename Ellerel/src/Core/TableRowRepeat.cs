/*
 * Two repeat modes; an unset value defaults to EVERY_PAGE, value zero.
 */
namespace Ellerel.Core
{
    public enum TableRowRepeat
    {
        EVERY_PAGE,
        ONCE
    }
}

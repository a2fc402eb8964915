/*
 * Combinable flags for producing initial value text; None is zero.
 */
namespace PELTELOR.ElreVia.AutoDeclare
{
    [System.Flags]
    internal enum EInitValueFlags
    {
        None = 0,
        ReturnStringEvenIfDefaultValue = 1,
        ArrayInit = 2,
        ArrayOfArray = 4
    }
}

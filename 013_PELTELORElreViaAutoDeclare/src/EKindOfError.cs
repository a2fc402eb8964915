/*
 * Kinds of error reported for an editor position; zero means none.
 */
namespace PELTELOR.ElreVia.AutoDeclare
{
    public enum EKindOfError
    {
        NoError = 0,
        EmptyFB_InitParameterFound = 1
    }
}

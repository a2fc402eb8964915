namespace PELTELOR.ElreVia.AutoDeclare
{
    /// <summary>
    /// Defines possible declarations of a variable. When multiple declarations are possible,
    /// they are combined using bit fields.
    /// </summary>
    [System.Flags]
    internal enum EDeclareInfo
    {
        Undefined = 0,
        VarLocal = 1,
        InstanceVar = 4,
        DeclareInParentObject = 16,
    }
}

namespace PELTELOR.ElreVia.AutoDeclare
{
    /// <summary>
    /// The editors often differ only in the editor location, which is defined by this enum.
    /// </summary>
    public enum EEditorPosition
    {
        /// <summary>
        /// Covers both the editor tables and the dialog buttons.
        /// </summary>
        Undefined = 0,
        AdditionalFBInitParameters = 1,
        InitialValues = 2,
        Apply = 3,
        Reset = 4,
        Ok = 5,
    }
}

namespace ELREVIA.APPlugInAnalyzer
{
    /// <summary>
    /// The kind of an analyzed type.
    /// </summary>
    public enum TypeKind
    {
        Class,
        Interface,
        Enum,
        Delegate
    }
}

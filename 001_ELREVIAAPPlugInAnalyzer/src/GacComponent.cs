namespace ELREVIA.APPlugInAnalyzer
{
    /// <summary>
    /// Represents a GAC Component.
    /// </summary>
    public class GacComponent
    {
        /// <summary>
        /// Gets or sets the name of the component.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the location of the component.
        /// </summary>
        public string Codebase { get; set; }

        /// <summary>
        /// Gets or sets the file dependencies of the component.
        /// </summary>
        public RelatedFiles RelatedFiles { get; set; }
    }
}

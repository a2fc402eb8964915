namespace ELREVIA.APPlugInAnalyzer
{
    /// <summary>
    /// Provides information about a failed dependency.
    /// </summary>
    public class FailedDependency
    {
        /// <summary>
        /// Gets or sets the name of the dependency.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the failure cause.
        /// </summary>
        public string Cause { get; set; }

        /// <summary>
        /// Gets or sets a boolean that shows if the dependency could be found in the local GAC.
        /// </summary>
        public bool FoundInGac { get; set; }
    }
}

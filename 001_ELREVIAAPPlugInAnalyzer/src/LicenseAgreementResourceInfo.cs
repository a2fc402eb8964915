namespace ELREVIA.APPlugInAnalyzer
{
    /// <summary>
    /// Contains information about a License Agreement resource of another assembly.
    /// </summary>
    public class LicenseAgreementResourceInfo
    {
        /// <summary>
        /// Gets or sets the name of the assembly containing the resource.
        /// </summary>
        public string AssemblyName { get; set; }

        /// <summary>
        /// Gets or sets the name of the License Agreement resource.
        /// </summary>
        public string LicenseAgreementResourceName { get; set; }
    }
}

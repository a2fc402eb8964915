namespace ELREVIA.Installer.WPF.Interfaces
{
    /// <summary>
    /// A kind of enum representing the states of the display signs of the verification results
    /// </summary>
    public enum SignState
    {
        /// <summary>
        /// No signature or no one was accepted (red sign)
        /// </summary>
        Bad,

        /// <summary>
        /// Accepted but not registered or not known or expired (yellow sign)
        /// </summary>
        Warn,

        /// <summary>
        /// Accepted and registered (green sign)
        /// </summary>
        Good
    }
}

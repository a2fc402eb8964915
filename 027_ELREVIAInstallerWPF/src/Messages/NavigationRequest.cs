namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Enumerates navigation request scopes for parameterized cleanup of navigation events.
    /// </summary>
    public enum NavigationRequest
    {
        /// <summary>
        /// no request
        /// </summary>
        None,
        /// <summary>
        /// request switching of perspectives (installation details)
        /// </summary>
        Perspective,
    }
}

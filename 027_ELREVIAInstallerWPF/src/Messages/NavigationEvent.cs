namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Enumerates navigation events between page models.
    /// </summary>
    public enum NavigationEvent
    {
        /// <summary>
        /// no event
        /// </summary>
        None,
        /// <summary>
        /// change the perspective's current page
        /// </summary>
        PageChange,
        /// <summary>
        /// show a secondary window
        /// </summary>
        ShowWindow,
        /// <summary>
        /// show a (secondary) model dialog window
        /// </summary>
        ShowDialog,
        /// <summary>
        /// hide a (secondary) model dialog window
        /// </summary>
        CloseDialog,
    }
}

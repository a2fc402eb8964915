namespace PELTELOR.ElreVia.LibManEditor.LibManCtrl
{
    using PELTELOR.ElreVia.LibManObject;

    /// <summary>The parts of the library manager editor that its commands ask for.</summary>
    public enum EEditorPosition
    {
        Placeholders,
        Properties,
        Export
    }

    /// <summary>
    /// Requests from the library manager editor's view (and its commands) to its controller.
    /// </summary>
    public interface ILibManViewListener
    {
        bool IsEnabled(EEditorPosition position);
        bool HasLibraryCertificate { get; }
        bool HasLibraryUntrustedSelfSignedCertificate { get; }
        void ShowPlaceholders();
        void ShowPropertiesDialog();
        void Export();
        void TrustSelfSignedCertificate();

        /// <summary>Adds the libraries; with bCheckInstalled a library that is not installed is refused. Returns the new items' ids.</summary>
        long[] AddManagedLibraries(string[] libraryNames, string[] namespaces, bool bCheckInstalled);

        /// <summary>Adds the placeholders with their default resolutions. Returns the new items' ids.</summary>
        long[] AddPlaceholderLibraries(string[] placeholderNames, string[] defaultResolutions, string[] namespaces);

        /// <summary>The library manager object, to read or (bToModify) to change until the editor saves.</summary>
        ILibManObject5 GetLibManObject(bool bToModify);
    }
}

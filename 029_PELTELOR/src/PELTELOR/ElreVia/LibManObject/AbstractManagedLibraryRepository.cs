/*
 * Base of the library repositories: it keeps the name, the root folder and the enabled flag and
 * raises the Installed and Uninstalled events, while subclasses supply every library operation. A
 * new repository starts enabled.
 */
using System;
using System.IO;

namespace PELTELOR.ElreVia.LibManObject
{
    /// <summary>A library repository: its libraries, its folder and the installed/uninstalled events.</summary>
    public abstract class AbstractManagedLibraryRepository : IManagedLibraryRepository
    {
        public string Name { get; set; }
        public string RootFolder { get; set; }
        public bool Enabled { get; set; } = true;

        public event EventHandler<ManagedLibraryEventArgs> Installed;
        public event EventHandler<ManagedLibraryEventArgs> Uninstalled;

        /// <summary>
        /// Subclasses call or override these to raise the events; when no handler is attached, the
        /// null check makes them do nothing.
        /// </summary>
        protected virtual void OnInstalled(ManagedLibraryEventArgs e) => Installed?.Invoke(this, e);
        protected virtual void OnUninstalled(ManagedLibraryEventArgs e) => Uninstalled?.Invoke(this, e);

        public abstract bool CheckAvailability(bool bThrowOnFailure);
        /// <summary>
        /// Being internal and abstract, it allows only classes of this assembly to derive from the
        /// repository.
        /// </summary>
        internal abstract void DeleteCache();
        public abstract ConsistencyCheckResult CheckConsistency();
        public abstract int GetLibraryCount();
        public abstract IManagedLibrary GetLibrary(string stDisplayName);
        public abstract IManagedLibrary[] GetAllLibraries();
        public abstract void UninstallLibrary(IManagedLibrary library);
        public abstract void Destroy();
        public abstract string GetFilePath(IManagedLibrary library);
        public abstract void HandleInstalled(ReliableRepositoryEventArgs e);
        public abstract void HandleUninstalled(ReliableRepositoryEventArgs e);
        public abstract Stream CreateLibraryProfileStream();
        public abstract Stream OpenLibraryProfileStream();
        public abstract void MoveLibraryIntoQuarantine(IManagedLibrary library);
        /// <summary>
        /// Begin and End bracket a compound operation that IsInCompoundOperation reports; pairing
        /// the calls is up to each subclass.
        /// </summary>
        public abstract void BeginCompoundOperation();
        public abstract void EndCompoundOperation();
        public abstract bool IsInCompoundOperation { get; }
        public abstract bool OmitUpdateLibraryBrowserCache { get; set; }
    }
}

/*
 * Registers the package manager plug-in by its assembly GUID and gives its code access to the
 * host's engine, messages, managed library manager and active profile.
 */
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.LibManObject;

[assembly: PlugInGuid("{90D7F9D2-27C9-4789-8250-6C18262B4A0E}")]

namespace PELTELOR.ElreVia.PackageManagement
{
    /// <summary>
    /// The single instances the package manager uses, as the host created them.
    /// </summary>
    internal static class APEnvironment
    {
        public static IEngine Engine => SystemInstances.Engine;
        public static IMessageService MessageService => SystemInstances.MessageService;
        /// <summary>
        /// Looked up by the interface's full name; the as-cast yields null when the object found
        /// there is not of that type.
        /// </summary>
        public static IManagedLibraryManager ManagedLibraryMgr => SystemInstances.Get(typeof(IManagedLibraryManager).FullName) as IManagedLibraryManager;
        /// <summary>
        /// Read from the component manager on every access rather than cached.
        /// </summary>
        public static string ProfileName => ComponentManager.Singleton.ActiveProfileName;
    }
}

/*
 * Gives the library manager editor static access to host services: the engine, its frame form, the
 * object manager, and two services that are looked up in the host's registry by their interface's
 * full type name and cast to that interface. Each access asks the host again; nothing is cached.
 */
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.LibManObject;

[assembly: PlugInGuid("{7B1E4C2A-93D5-4F68-A0E7-5C2D8B4F1A36}")]

namespace PELTELOR.ElreVia.LibManEditor
{
    /// <summary>
    /// The single instances the library manager editor uses, as the host created them.
    /// </summary>
    internal static class APEnvironment
    {
        public static IEngine Engine => SystemInstances.Engine;
        public static Form FrameForm => Engine.Frame?.Form;
        public static IObjectManager ObjectMgr => SystemInstances.ObjectManager;
        public static IUnboundPlaceholderService UnboundPlaceholderService => (IUnboundPlaceholderService)SystemInstances.Get(typeof(IUnboundPlaceholderService).FullName);
        public static IManagedLibraryManager ManagedLibraryMgr => (IManagedLibraryManager)SystemInstances.Get(typeof(IManagedLibraryManager).FullName);
    }
}

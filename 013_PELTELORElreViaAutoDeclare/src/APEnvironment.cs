/*
 * Gives this plug-in static access to host services. The engine, object manager and message
 * services come straight from SystemInstances. The language model and target settings providers
 * are looked up by their interface's full name and cast on each access.
 */
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.TargetSettings;

[assembly: PlugInGuid("{5E7A9C1B-3D5F-4A72-9B4C-6D8F0A2C4E31}")]

namespace PELTELOR.ElreVia.AutoDeclare
{
    /// <summary>The host's single instances this plug-in uses.</summary>
    internal static class APEnvironment
    {
        public static IEngine Engine => SystemInstances.Engine;
        public static IObjectManager ObjectMgr => SystemInstances.ObjectManager;
        public static IMessageService MessageService => SystemInstances.MessageService;
        public static IMessageStorage MessageStorage => SystemInstances.MessageStorage;
        /// <summary>
        /// A service registered under that name as another type makes this cast throw
        /// InvalidCastException.
        /// </summary>
        public static ILMServiceProvider LMServiceProvider => (ILMServiceProvider)SystemInstances.Get(typeof(ILMServiceProvider).FullName);
        public static ITargetSettingsProvider TargetSettingsProvider => (ITargetSettingsProvider)SystemInstances.Get(typeof(ITargetSettingsProvider).FullName);
    }
}

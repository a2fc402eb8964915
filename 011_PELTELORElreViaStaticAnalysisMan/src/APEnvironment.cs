/*
 * Exposes the host's engine, object manager, message service and language model service provider
 * to this plug-in, each fetched again on every access.
 */
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;

[assembly: PlugInGuid("{4D6F8A0B-2C4E-4F61-8A3B-5C7E9F1B3D20}")]

namespace PELTELOR.ElreVia.StaticAnalysisManager
{
    /// <summary>The host's single instances this plug-in uses.</summary>
    internal static class APEnvironment
    {
        public static IEngine Engine => SystemInstances.Engine;
        public static IObjectManager ObjectMgr => SystemInstances.ObjectManager;
        public static IMessageService MessageService => SystemInstances.MessageService;
        /// <summary>
        /// The direct cast throws InvalidCastException if the registered instance is of another
        /// type, while a null result passes through.
        /// </summary>
        public static ILMServiceProvider LMServiceProvider => (ILMServiceProvider)SystemInstances.Get(typeof(ILMServiceProvider).FullName);
    }
}

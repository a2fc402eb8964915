// Stand-in for the IDE host framework: the single instances the component manager creates per system interface.
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Messages;

namespace PELTELOR.ElreVia.Core
{
    public static class SystemInstances
    {
        static readonly Dictionary<string, object> s_instances = new Dictionary<string, object>();

        internal static void Register(string stInterface, object instance) => s_instances[stInterface] = instance;

        public static object Get(string stInterface) => s_instances.TryGetValue(stInterface, out var o) ? o : null;

        internal static IEnumerable<object> All => s_instances.Values;

        public static IEngine Engine => (IEngine)Get(typeof(IEngine).FullName);

        public static Objects.IObjectManager ObjectManager => (Objects.IObjectManager)Get(typeof(Objects.IObjectManager).FullName);

        public static IMessageStorage MessageStorage => (IMessageStorage)Get(typeof(IMessageStorage).FullName);

        public static IMessageService MessageService => (Engine as HostEngine)?.MessageService;
    }
}

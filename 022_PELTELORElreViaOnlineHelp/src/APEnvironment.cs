/*
 * Gives the online help code static access to the option storage, engine, message service, active
 * profile name and a factory for help services, all obtained through dependency injection. One
 * DependencyBag is built on first use of any member. Its constructor asks the component model to
 * fill the attributed properties. Each accessor then reads the current value through the injected
 * provider on every call.
 */
using System;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.ComponentModel;
using PELTELOR.ElreVia.Core.OnlineHelp;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.OnlineHelp
{
    // Don't evaluate the dependency bag until one of its members is accessed the first time
    internal static class APEnvironment
    {
        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first accesses still build only one
        /// bag.
        /// </summary>
        private static Lazy<DependencyBag> s_bag = new Lazy<DependencyBag>(() => new DependencyBag());

        public static IMessageServiceWithKeys MessageService { get { return s_bag.Value.MessageServiceProvider.Value; } }

        public static IOptionStorage OptionStorage { get { return s_bag.Value.OptionStorageProvider.Value; } }

        public static IEngine9 Engine { get { return s_bag.Value.EngineProvider.Value; } }

        public static string ProfileName { get { return s_bag.Value.ProfileInformation.ProfileName; } }

        public static IOnlineHelpService CreateOnlineHelpService(Guid typeGuid)
        {
            // Resolves an IOnlineHelpService implementation by type guid;
            // Common.CreateOnlineHelpService uses this when an OEM value names a different
            // service.
            return s_bag.Value.AnyOnlineHelpServiceProvider.Create(typeGuid);
        }
    }

    // This is defined in a separate class to not spam the namespace.
    internal class DependencyBag : IDependencyInjectable
    {
        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<IOptionStorage> OptionStorageProvider { get; private set; }

        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<IEngine9> EngineProvider { get; private set; }

        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<IMessageServiceWithKeys> MessageServiceProvider { get; private set; }

        [InjectActiveProfile()]
        public IProfileInformation ProfileInformation { get; private set; }

        [InjectAnyInstance()]
        public IAnyInstanceProvider<IOnlineHelpService> AnyOnlineHelpServiceProvider { get; private set; }

        public DependencyBag()
        {
            // Injection runs inside the constructor, so APEnvironment only sees the bag after
            // InjectDependencies has returned.
            PELTELOR.ElreVia.Core.ComponentModel.ComponentModel.Singleton.InjectDependencies(this, GetType());
        }

        // Required because of IDependencyInjectable interface
        public void InjectionComplete() { }
    }
}

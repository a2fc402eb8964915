using CommunityToolkit.Mvvm.DependencyInjection;

namespace ELREVIA.Installer.WPF
{
    public partial class App
    {
        /// <summary>The application's services; AppServices.StartAsync hands its provider to Ioc.Default.</summary>
        internal static IServiceProvider Services => Ioc.Default;

        internal static IServiceProvider ServiceProvider => Ioc.Default;
    }
}

using System.Net.Http;
using System.Reflection;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Repositories;
using ELREVIA.Installer.WPF.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF;

internal sealed partial class AppServices
{
    public static IHost? AppHost { get; private set; }

    /// <summary>The names of the embedded resources that end with <paramref name="suffix"/>.</summary>
    internal static IEnumerable<string> GetResourceAssemblies(Assembly assembly, string suffix)
        => assembly.GetManifestResourceNames().Where(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

    // The configured repositories are local folders (see the engine's providers): they are read without the HTTP client, and log nothing.
    private static ISetupRepositoryProvider GetSetupRepositoryProvider(HttpClient httpClient, Func<string, ILogger?> createLogger)
        => new SetupRepositoryProviderWrapper(new SetupRepositoryProvider());

    private static IPackageRepositoryProvider GetPackageRepositoryProvider(HttpClient httpClient, Func<string, ILogger?> createLogger)
        => new PackageRepositoryProviderWrapper(new PackageRepositoryProvider());

    /// <summary>Plans are run by the plan action runner, which the forwarding runner asks for over the messenger.</summary>
    private static IInstallerPlanRunner GetInstallerPlanRunner(IServiceProvider provider)
    {
        var runner = new ForwardingInstallerPlanRunner();
        provider.GetRequiredService<IMessenger>().Register<ForwardingInstallerPlanRunner, RequestActionRunnerMessage>(runner,
            (_, m) => m.Reply(new InstallerPlanActionRunner(provider.GetServices<IInstallerActionRunner>())));
        return runner;
    }
}

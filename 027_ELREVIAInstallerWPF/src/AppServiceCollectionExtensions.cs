/*
 * Builds the program's service registrations in one fluent chain and adds a lookup helper on Ioc.
 * AddExtendedServices binds AppOptions to the "App" configuration section. It adds a file logger
 * whose folder comes from the raw key "App:LogDirectory", or AppOptions.DefaultLogDirectory when
 * that key is absent. Then it registers the engine's services, the screens, the shared messenger,
 * file system, dispatcher, dialogs, customization, command-line runner and the launch-forwarding
 * hosted service. All six action runners go under IInstallerActionRunner, so GetServices yields
 * the whole set, which the plan runner built in AppServices hands to InstallerPlanActionRunner.
 */
using System.IO.Abstractions;
using System.Net.Http;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF;

public static class AppServiceCollectionExtensions
{
    /// <summary>
    /// One client for the whole process, created when the class is first used; GetHttpClient
    /// returns it whatever collection it is called on, so callers share its connections.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    /// <summary>The program's services: the engine's, the window program's and its settings, file log and command line.</summary>
    public static IServiceCollection AddExtendedServices(this IServiceCollection services, IConfiguration configuration) => services
        .Configure<AppOptions>(configuration.GetSection(AppOptions.Section))
        .AddLogging(builder => builder.AddProvider(new FileLoggerProvider(configuration[$"{AppOptions.Section}:{nameof(AppOptions.LogDirectory)}"] ?? AppOptions.DefaultLogDirectory)))
        .AddInstallerServices()
        .AddScreens()
        .AddSingleton<IMessenger>(WeakReferenceMessenger.Default)
        .AddSingleton<IFileSystem, FileSystem>()
        .AddSingleton<IDispatcher, ApplicationDispatcher>()
        .AddSingleton<IDialogService, DialogService>()
        .AddSingleton(_ => Customization.Current)
        .AddSingleton<CliRunner>()
        .AddHostedService<LaunchForwarder>()
        .AddSingleton<IInstallationTaskProvider, InstallationTaskProvider>()
        .AddSingleton<ILocalPackageHandler, LocalPackageHandler>()
        .AddSingleton<IInstallerActionRunner, CreateInstallationActionRunner>()
        .AddSingleton<IInstallerActionRunner, RemoveInstallationActionRunner>()
        .AddSingleton<IInstallerActionRunner, InstallPackagesActionRunner>()
        .AddSingleton<IInstallerActionRunner, UninstallPackagesActionRunner>()
        .AddSingleton<IInstallerActionRunner, SetControlWinServiceActionRunner>()
        .AddSingleton<IInstallerActionRunner, SetDefaultGatewayServiceActionRunner>();

    /// <summary>The program's one HTTP client.</summary>
    public static HttpClient GetHttpClient(this IServiceCollection services) => HttpClient;
}

public static class IocExtensions
{
    /// <summary>False while the services are not set up yet, or when <typeparamref name="T"/> is not registered.</summary>
    public static bool TryGetService<T>(this Ioc ioc, out T? service) where T : class
    {
        try
        {
            // While Ioc.Default is not configured, GetService throws InvalidOperationException;
            // catching it lets that case and an unregistered type both end as null.
            service = ioc.GetService<T>();
        }
        catch (InvalidOperationException)
        {
            service = null;
        }
        return service is not null;
    }
}

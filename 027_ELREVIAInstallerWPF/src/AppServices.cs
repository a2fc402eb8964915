/*
 * Builds and starts the generic host behind the WPF program. It loads configuration from two
 * embedded JSON resources and registers the repository providers, the plan runner and the
 * navigator. The built provider is published both in the static ServiceProvider and in the
 * CommunityToolkit Ioc.Default locator. StopAsync stops the host and disposes the provider, and
 * GetService forwards to the static provider.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Reflection;
using System.Windows;

using ELREVIA.Installer.Configuration;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Exceptions;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using ELREVIA.Installer.WPF.Views;

using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using IO = System.IO.Path;

namespace ELREVIA.Installer.WPF;

internal sealed partial class AppServices : IServiceProvider
{
    /// <summary>
    /// Read once, when AppServices is first used, and never refreshed.
    /// </summary>
    public static bool ShowNavBar { get; } = AppOptions.GetShowNavBar();

    /// <summary>
    /// Null until StartAsync builds the host, and null again after StopAsync.
    /// </summary>
    public static IServiceProvider? ServiceProvider { get; private set; }

    public Task StartAsync()
    {
        IHost host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(builder =>
            {
                var assembly = Assembly.GetExecutingAssembly();

                // Resource names are looked up by suffix, and the first match wins. A missing
                // resource ends startup with an ValreFenAppException.
                string pkgRepoSettings = GetResourceAssemblies(assembly, "app-pkgRepoSettings.json").FirstOrDefault() ?? "";
                string defaultSettings = GetResourceAssemblies(assembly, "app-settings.json").FirstOrDefault() ?? "";

                if (string.IsNullOrWhiteSpace(pkgRepoSettings))
                {
                    throw new ValreFenAppException("Could not find an embedded resource with name app-pkgRepoSettings.json");
                }

                if (string.IsNullOrWhiteSpace(defaultSettings))
                {
                    throw new ValreFenAppException("Could not find an embedded resource with name app-settings.json");
                }

                Stream? repoSettingsStr = assembly.GetManifestResourceStream(pkgRepoSettings);

                if (repoSettingsStr == null)
                {
                    throw new ValreFenAppException($"Could not find an embedded resource with name '{pkgRepoSettings}'");
                }

                RepositorySettings? setting = JsonUtils.Deserialize<RepositorySettings>(repoSettingsStr);

                if (setting == null)
                {
                    throw new ValreFenAppException($"Failed to deserialize package repository settings");
                }

                // Deserializing consumed the stream, so it is rewound for AddJsonStream to read
                // the same JSON again.
                repoSettingsStr.Position = 0;

                InMemorySecretStore store = new(setting.Interfaces);

                Stream? defaultSettigsStr = assembly.GetManifestResourceStream(defaultSettings);

                if (defaultSettigsStr == null)
                {
                    throw new ValreFenAppException($"Could not find an embedded resource with name '{defaultSettings}'");
                }

                // These sources come after the ones CreateDefaultBuilder adds, such as appsettings
                // files, environment variables and the command line. Later sources win on equal
                // keys, so app-settings.json overrides app-pkgRepoSettings.json, and both override
                // the defaults.
                _ = builder
                    .AddJsonStream(repoSettingsStr)
                    .AddJsonStream(defaultSettigsStr);
            })
            .ConfigureServices((context, services) =>
            {
                // Each repository provider gets its HTTP client from the service collection and a
                // logger callback that yields null when no ILoggerFactory is registered. The
                // navigator is built by a factory, so its MainWindow appears only when INavigator
                // is first resolved. The Lazy<INavigator> registration lets a service take the
                // navigator without creating the window at construction.
                _ = services
                    .AddExtendedServices(context.Configuration)

                    .AddSingleton(sp => GetSetupRepositoryProvider(services.GetHttpClient(), m => sp.GetService<ILoggerFactory>()?.CreateLogger(m)))

                    .AddSingleton(sp => GetPackageRepositoryProvider(services.GetHttpClient(), m => sp.GetService<ILoggerFactory>()?.CreateLogger(m)))

                    .AddSingleton(provider => GetInstallerPlanRunner(provider))

                    .AddSingleton<INavigator, NavigatorService>(serviceProvider =>
                    {
                        AppOptions wpfAppOptions = serviceProvider.GetRequiredService<IOptions<AppOptions>>().Value;

                        // Fullscreen means a borderless window (WindowStyle.None) in the maximized
                        // state.
                        if (wpfAppOptions.StartFullscreen)
                        {
                            Window wnd = new MainWindow();
                            wnd.WindowStyle = WindowStyle.None;
                            wnd.WindowState = WindowState.Maximized;

                            return new(serviceProvider, wnd);
                        }
                        else
                        {
                            return new(serviceProvider, new MainWindow());
                        }
                    })

                    .AddSingleton(provider => new Lazy<INavigator>(() => provider.GetRequiredService<INavigator>()))
                ;
            })
            .Build();

        AppHost = host;
        ServiceProvider = host.Services;
        // Ioc.Default accepts a provider only once, so a second StartAsync call would throw here.
        Ioc.Default.ConfigureServices(ServiceProvider);

        // Only starting the host is asynchronous; everything above has already run when the caller
        // receives this task.
        return host.StartAsync();
    }

    public async Task StopAsync()
    {
        if (AppHost is IHost host)
        {
            // The host gets two seconds to stop. The provider is then disposed and cleared, after
            // which GetService returns null.
            await host.StopAsync(TimeSpan.FromSeconds(2));

            if (ServiceProvider is IDisposable disposable)
            {
                disposable.Dispose();
            }

            ServiceProvider = null;
        }
    }

    /// <summary>
    /// Returns null before StartAsync and after StopAsync.
    /// </summary>
    public object? GetService(Type serviceType)
    {
        return ServiceProvider?.GetService(serviceType);
    }
}

/*
 * Looks up the installation providers and the updater in the CommunityToolkit Ioc.Default locator.
 * It returns early when no providers are registered. When no updater is registered, it narrows the
 * provider sequence to leave out UpdateInstallationProvier.
 */
using System.IO.Abstractions;

using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces;

using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Extensions.Configuration;
using ELREVIA.Installer.Update;

namespace ELREVIA.Installer.WPF;

internal sealed class AppCustomizer
{
    public void ApplyCustomization()
    {
        if (!Ioc.Default.TryGetService(out IEnumerable<IInstallationProvider>? installationProviders))
        {
            return;
        }

        if (!Ioc.Default.TryGetService(out IUpdater? updater))
        {
            installationProviders = installationProviders.Where(p => p is not UpdateInstallationProvier);
        }
    }
}

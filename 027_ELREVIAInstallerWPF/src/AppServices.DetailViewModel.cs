using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF;

internal sealed partial class AppServices
{
    static partial void AddInstallationDetailViewModel(IServiceCollection services)
    {
        _ = services.AddSingleton<IInstallationDetailViewModel>(p =>
        {
            var viewModel = ActivatorUtilities.CreateInstance<InstallationDetailViewModel>(p);
            return viewModel;
        });
    }
}

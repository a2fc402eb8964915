/*
 * Backs the About view with read-only product and version text from the registry service, plus a
 * command that opens the license file in a text editor. Activation and standby do no work beyond
 * opening a log scope.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed class AboutViewModel : ViewModelBase, IActivatable
{
    private readonly IShellService _shellService;
    private readonly IDialogService _dialogService;
    private readonly IRegistryService _registryService;

    /// <summary>
    /// Two lines of text, the product name and then the release string, separated by a newline.
    /// </summary>
    public string ProductString => $"{_registryService.ProductName}\n{_registryService.ReleaseString}";
    public string VersionString => _registryService.VersionString;


    /// <summary>
    /// Because the property is expression-bodied, each read creates a new command, and that command
    /// opens the license file through the shell service.
    /// </summary>
    public ICommand ShowLicensesCommand => AsyncCommand.Create(() =>
    {
        using var _ = _logger.MethodScope();
        _shellService.ShowInTextEditor(Properties.Resources.LicenseFileName);
    });


    public AboutViewModel(IShellService shellService, IDialogService dialogService, IRegistryService registryService)
    {
        using var _ = _logger.MethodScope();
        _shellService = shellService;
        _dialogService = dialogService;
        _registryService = registryService;
    }


    public Task ActivateAsync(object parameter)
    {
        using var _ = _logger.MethodScope();
        return Task.CompletedTask;
    }


    public void Standby()
    {
        using var _ = _logger.MethodScope();
    }
}

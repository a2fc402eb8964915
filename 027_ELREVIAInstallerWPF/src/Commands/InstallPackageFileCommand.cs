using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Commands
{
    internal sealed class InstallPackageFileCommand : GUICommand
    {
        public SelectInstallationViewModelParameter CreateDialogFunctions(string packageFilePath)
        {
            // The first function checks the chosen installation before continuing, and the second
            // one installs the package file.
            return new(
                async selectedItem =>
                {
                    // Runs on the UI thread because it shows dialogs; returns false to stop when
                    // the package is already present.
                    return await App.Dispatcher.InvokeAsync(() =>
                    {
                        var messageService = App.Current.Host.Services.GetRequiredService<IDialogService>();

                        // A non-null result means the package, or a different version of it, is
                        // already in the selected installation.
                        var queryPackageResult = InstallationService.QueryPackage(selectedItem, packageFilePath);

                        if (queryPackageResult != null)
                        {
                            //Package is already installed

                            switch (queryPackageResult)
                            {
                                case InstallationService.InstalledPackageFound installedPackage:
                                    messageService.ShowMessage(
                                        string.Format(Properties.Resources.InstalledPackageInformation, installedPackage.InstalledPackageInfo.ToDisplayString()),
                                        Properties.Resources.Information);
                                    break;

                                case InstallationService.VersionConflict versionConflict:
                                    //Version conflict
                                    messageService.ShowMessage(
                                        string.Format(Properties.Resources.PackageVersionConflict, versionConflict.ConflictingInstalledPackage.ToDisplayString(), selectedItem.Name),
                                        Properties.Resources.Information,
                                        image: System.Windows.MessageBoxImage.Warning);
                                    break;
                            }

                            // Both known results, and any other non-null result, stop the flow
                            // with false.
                            return false;
                        }

                        return true;
                    });
                },
                async () => await Task.Run(() =>
                {
                    var messageService = App.Current.Host.Services.GetRequiredService<IDialogService>();
                    var packageHandler = App.Current.Host.Services.GetRequiredService<ILocalPackageHandler>();
                    // Dependencies are resolved against the shared installation rather than the
                    // selected item, and the package is identified only by its file path.
                    var location = App.Current.Host.Services.GetRequiredService<IInstallationTaskProvider>().ResolveAllDependencies(App.Current.SharedInstallation, new[] { new PackageInfo() { FilePath = new(packageFilePath) } }, packageHandler);

                    try
                    {
                        // Blocks this worker thread until resolution and install finish; a
                        // cancellation surfaces as OperationCanceledException.
                        location.AwaitEx();

                        // Broadcasts to all top-level windows so that the running instance whose
                        // id is in lParam can bring itself to the front.
                        Utils.NativeMethods.PostMessage(
                            Utils.NativeMethods.HWND_BROADCAST,
                            Utils.NativeMethods.WM_INSTALLER_SHOW,
                            default,
                            App.Instance.AcquireRunningInstanceId());
                    }
                    catch (OperationCanceledException)
                    {
                        messageService.ShowMessage(Properties.Resources.AddOnFileInstallationCanceled, Properties.Resources.Information);
                    }
                    catch (Exception e)
                    {
                        messageService.ShowMessage(Properties.Resources.ErrorInstallingAddOnFile + e.Message, Properties.Resources.Error, image: System.Windows.MessageBoxImage.Error);
                    }

                    // The caller has to tolerate a null result from this function.
                    return default(SelectInstallationViewValues)!;
                })
            );
        }
    }
}

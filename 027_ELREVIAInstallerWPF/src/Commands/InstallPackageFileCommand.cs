/*
 * Installs one add-on package file into an installation chosen in the select-installation dialog.
 * The handler opens that dialog with a parameter built by CreateDialogFunctions, which carries a
 * selection function and a function that lists the installations to offer. The selection function
 * first queries the chosen installation for the package on the UI thread. It then stores the
 * choice in App.Current.SharedInstallation and runs the install on a worker thread, where
 * dependencies are resolved against that shared installation. Results and failures are shown
 * through the dialog service rather than through the exit code.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.IO;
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
        public InstallPackageFileCommand() : base(CommandNames.InstallPackageFile, "Installs an add-on package file into an installation the user selects.")
        {
            var packageFilePath = new Option<FileInfo>(OptionNames.PackageFilePath, "The add-on package file.") { IsRequired = true };
            AddOption(packageFilePath);
            this.SetHandler(async context =>
            {
                var navigator = App.Services.GetRequiredService<INavigator>();
                // A null dialog result counts as false, so closing the dialog without a result
                // leads to the PerformPotentialRestart path.
                var delegated = await navigator.ShowDialogAsync(Navigation.SelectInstallation, Properties.Resources.InstallPackageFileSelectInstallation, CreateDialogFunctions(context.ParseResult.GetValueForOption(packageFilePath)!.FullName)) ?? false;
                context.ExitCode = delegated ? 0 : App.Current.PerformPotentialRestart();
            });
        }

        public SelectInstallationViewModelParameter CreateDialogFunctions(string packageFilePath)
        {
            // The first function checks the chosen installation before continuing, and the second
            // one installs the package file; the dialog lists the usable installations and applies both.
            Func<Installation, Task<bool>> check =
                async selectedItem =>
                {
                    // Runs on the UI thread because it shows message boxes, and returns true only
                    // when QueryPackage gives null for this file.
                    return await App.Current.Dispatcher.InvokeAsync(() =>
                    {
                        var messageService = App.Current.Host.Services.GetRequiredService<IDialogService>();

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

                            // Any non-null query result rejects the selection, including result
                            // types matched by neither case, which show no message.
                            return false;
                        }

                        return true;
                    });
                };
            // Runs on a thread-pool thread; exceptions from waiting on the task or posting the
            // message are caught and shown, but the service lookups and the ResolveAllDependencies
            // call sit outside the try.
            Func<Task> install = () => Task.Run(() =>
                {
                    var messageService = App.Current.Host.Services.GetRequiredService<IDialogService>();
                    var packageHandler = App.Current.Host.Services.GetRequiredService<ILocalPackageHandler>();
                    // Dependencies are resolved against the shared installation (the selected one),
                    // and the package is identified only by its file path.
                    var location = App.Current.Host.Services.GetRequiredService<IInstallationTaskProvider>().ResolveAllDependencies(App.Current.SharedInstallation, new[] { new PackageInfo() { FilePath = new(packageFilePath) } }, packageHandler);

                    try
                    {
                        location.AwaitEx();

                        // Broadcasts the registered WM_INSTALLER_SHOW message to all top-level
                        // windows, with wParam 0 and the running instance id as lParam, only after
                        // AwaitEx returned without an exception.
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
                });
            return new(
                async selectedItem =>
                {
                    if (!await check(selectedItem))
                        return false;
                    // The choice has to be stored before install runs, because install resolves
                    // dependencies against App.Current.SharedInstallation; a rejected check leaves
                    // it unchanged.
                    App.Current.SharedInstallation = selectedItem;
                    await install();
                    // True is returned even when install reported an error, since install catches
                    // those itself.
                    return true;
                },
                () => OpenProjectCommand.ListUsableInstallationsAsync(Properties.Resources.InstallPackageFileSelectInstallation));
        }
    }
}

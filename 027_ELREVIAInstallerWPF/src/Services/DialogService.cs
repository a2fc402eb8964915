/*
 * Implements the dialog service with WPF windows. ShowMessage builds a custom message box and
 * turns the clicked button into true, false or null. ConfirmInstallerPlanAsync relies on that
 * mapping. The select and save methods wrap the standard folder and file dialogs and return false
 * with no result when the dialog is not confirmed. GetChoiceAsync shows a choice dialog bound to a
 * fresh view model and returns the key it selected.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using ELREVIA.Installer.WPF.Views;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace ELREVIA.Installer.WPF.Services
{
    public sealed class DialogService : IDialogService
    {

        public bool? ShowMessage(string message, string title, bool isCancellable = false, bool isYesNo = false, MessageBoxImage image = MessageBoxImage.None)
        {
            // The two flags pick one of four button sets. Both set gives Yes/No/Cancel, only
            // cancellable gives OK/Cancel, only yes/no gives Yes/No, neither gives OK alone.
            var buttons = isCancellable && isYesNo
                ? new[] { Components.Messageboxresult.Yes, Components.Messageboxresult.No, Components.Messageboxresult.Cancel }
                : isCancellable
                    ? new[] { Components.Messageboxresult.OK, Components.Messageboxresult.Cancel }
                    : isYesNo ? new[] { Components.Messageboxresult.Yes, Components.Messageboxresult.No }
                            : new[] { Components.Messageboxresult.OK };
            Components.MessageBox box = new(message, title, image, buttons);
            box.ShowDialog();
            // OK and Yes map to true and No to false. Anything else, such as Cancel or closing the
            // box without a button, maps to null.
            return box.Result == Components.Messageboxresult.OK || box.Result == Components.Messageboxresult.Yes
                ? true
                : box.Result == Components.Messageboxresult.No ? false : null;
        }

        [ExcludeFromCodeCoverage]
        public bool SelectDirectory(out DirectoryInfo? directory)
        {
            VistaFolderBrowserDialog dlg = new();
            // ShowDialog returns a nullable bool, so only an explicit true counts as a selection.
            if (dlg.ShowDialog() == true)
            {
                directory = new DirectoryInfo(dlg.SelectedPath);
                return true;
            }
            directory = null;
            return false;
        }

        [ExcludeFromCodeCoverage]
        public bool SelectFile(out FileInfo? file, string filter)
        {
            OpenFileDialog dlg = new()
            {
                Multiselect = false,
                Filter = filter
            };
            if (dlg.ShowDialog() == true)
            {
                file = new FileInfo(dlg.FileName);
                return true;
            }
            file = null;
            return false;
        }

        [ExcludeFromCodeCoverage]
        public bool SaveFile(out FileInfo file, string filter)
        {
            SaveFileDialog dlg = new()
            {
                Filter = filter
            };
            if (dlg.ShowDialog() == true)
            {
                file = new FileInfo(dlg.FileName);
                return true;
            }
            file = default;
            return false;
        }

        public async Task<string?> GetChoiceAsync(IEnumerable<KeyValuePair<string, string>> choices, string title, string infoText)
        {
            // The info text and the window title are shown upper-cased, and the choices are copied
            // into an array.
            ChoiceViewModel viewModel = new() { InfoText = infoText?.ToUpperInvariant()!, Choices = choices.ToArray() };
            Window window = new()
            {
                Title = title.ToUpperInvariant(),
                Content = new Dialogs.ChoiceDialog { DataContext = viewModel },
                SizeToContent = SizeToContent.WidthAndHeight,
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive),
            };
            // Yielding hands an unfinished task back to the caller before the modal ShowDialog
            // call blocks.
            await Task.Yield();
            return window.ShowDialog() == true ? viewModel.SelectedKey : null;
        }

        public async Task<bool> ConfirmInstallerPlanAsync(InstallerPlan plan, string? infoHeader = null, string? warningHeader = null, string? warningText = null, string? warningConfirmationText = null)
        {
            // Only the plan header is shown, in an OK/Cancel box. The result is true only for OK,
            // so Cancel or closing the box means false.
            var result = ShowMessage(plan.Header, "An installation is requested", isCancellable: true);

            return result == true;
        }
    }
}

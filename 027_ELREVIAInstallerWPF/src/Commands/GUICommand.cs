using ELREVIA.Installer.Customization;
using ELREVIA.Installer.WPF.Controls;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.CommandLine;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Threading;

namespace ELREVIA.Installer.WPF.Commands
{
    internal abstract class GUICommand : Command
    {
        protected GUICommand(string name, string? description = null) : base(name, description)
        {
        }

        /// <summary>
        /// Fail with the specified reason.
        /// </summary>
        /// <remarks>
        /// Intended to be a last resort to provide feedback for the instance that triggered the command.
        /// </remarks>
        /// <param name="console"></param>
        /// <param name="reason"></param>
        /// <returns></returns>
        protected int Fail(IConsole? console = null, string? reason = null)
        {
            // With no reason nothing is shown or written and only the failure code is returned.
            if (reason is not null)
            {
                // Shows the reason in a dialog with the instance name as its title before writing
                // it to the console, so it is visible even without a console.
                App.Current.Dispatcher.Invoke(() => new WPF.Services.DialogService().ShowMessage(reason, App.Instance.Name));

                if (console is not null)
                {
                    console.Error.Write(reason + System.Environment.NewLine);
                }
            }
            // A result of 1 is the failure exit code for the command line.
            return 1;
        }
    }
}

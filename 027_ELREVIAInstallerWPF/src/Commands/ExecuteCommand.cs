/*
 * Defines the "exe" verb, which takes a required --project path and hands it to
 * OpenProjectCommand's project-opening flow, using the returned value as the process exit code.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Commands
{
    internal sealed class ExecuteCommand : GUICommand
    {
        public ExecuteCommand() : base(CommandNames.Execute, "Opens a project with an installation the user selects (as open).")
        {
            var project = new Option<string>(OptionNames.Project, "The project file.") { IsRequired = true };
            AddOption(project);
            // The option is required, so parsing stops before the handler runs when it is missing;
            // the returned value becomes the exit code.
            this.SetHandler(async context => context.ExitCode = await OpenProjectAsync(context.ParseResult.GetValueForOption(project)!, context.Console));
        }

        [SupportedOSPlatform("windows7.0")]
        private async Task<int> OpenProjectAsync(string file, IConsole console)
            => await new OpenProjectCommand().OpenProjectAsync(new FileInfo(file), console);
    }
}

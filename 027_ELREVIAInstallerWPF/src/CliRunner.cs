using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
using ELREVIA.Installer.WPF.Commands;

namespace ELREVIA.Installer.WPF;

/// <summary>Carries out the verbs of the program's command line (CommandNames); without arguments there is nothing to do.</summary>
public sealed class CliRunner
{
    public Task<int> OnStartup(string[] args)
    {
        if (args.Length == 0)
            return Task.FromResult(0);
        var root = new RootCommand
        {
            new InstallPackagesCommand(),
            new ViewInstallationCommand(),
            new InstallPackageFileCommand(),
            new OpenProjectCommand(),
            new ExecuteCommand(),
        };
        return new CommandLineBuilder(root).UseDefaults().Build().InvokeAsync(args);
    }
}

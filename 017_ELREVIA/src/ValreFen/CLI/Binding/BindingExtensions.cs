using System.CommandLine;
using System.CommandLine.Parsing;
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;

namespace ValreFen.CLI.Binding;

[Flags]
public enum Flags { None = 0, A = 1, B = 2 }

public static class BindingExtensions
{
    /// <summary>The options of the pair given on the command line, when more than one is given (none otherwise).</summary>
    public static Flags BoolWithinCollection(this CommandResult result, Option a, Option b)
    {
        var flags = (Given(result, a) ? Flags.A : Flags.None) | (Given(result, b) ? Flags.B : Flags.None);
        return flags == (Flags.A | Flags.B) ? flags : Flags.None;
    }

    private static bool Given(CommandResult result, Option option) => result.FindResultFor(option) is { IsImplicit: false };

    /// <summary>
    /// The installation in --location, or else the only one in the known folders (of the channel
    /// given by --channel or --channelFile). Null, with a message, when there is none or several.
    /// </summary>
    public static IObservable<Installation?> GetInstallation(this Command command, IConsole console, FileInfo? channelFile, string? channel, DirectoryInfo? location, OperatingSystem system) =>
        Observable.FromAsync(async () =>
        {
            var factory = (InstallerServices.Current ?? throw new InvalidOperationException("The installer services are not set up.")).Services.GetInstallationFactory();
            if (location != null)
            {
                if (InstallationFactory.IsInstallation(location.FullName))
                    return factory.Open(location.FullName);
                console.Error.WriteLine($"No installation in '{location.FullName}'.");
                return null;
            }
            var wanted = channelFile != null ? (await channelFile.ReadAllText()).Trim() : channel;
            var found = factory.FindInKnownDirectories().Where(i => i.Error == null && (string.IsNullOrEmpty(wanted) || string.Equals(i.Channel, wanted, StringComparison.OrdinalIgnoreCase))).ToList();
            if (found.Count == 1)
                return found[0];
            console.Error.WriteLine(found.Count == 0 ? "No installation found." : $"{found.Count} installations found; give {Constants.AdditionalFolderOption}.");
            return null;
        });

    /// <summary>Numbers separated by commas, semicolons or blanks.</summary>
    public static IEnumerable<int> ParseAsInts(this string text) =>
        text.Split(new[] { ',', ';', ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var n) ? n : throw new FormatException($"'{s}' is not a number."));

    public static Task<string> ReadAllText(this FileInfo file) => File.ReadAllTextAsync(file.FullName);
}

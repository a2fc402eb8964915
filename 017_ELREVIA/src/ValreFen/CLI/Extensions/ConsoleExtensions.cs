using System.CommandLine;
using System.Runtime.CompilerServices;
using ELREVIA.Installer.Models;

namespace ValreFen.CLI.Extensions;

public static class ConsoleExtensions
{
    private static readonly ConditionalWeakTable<IConsole, object> Suppressed = new();

    /// <summary>Writes a dot to stderr every half second while the task runs, until output is suppressed.</summary>
    public static async Task<T> AddProgressIndicator<T>(this IConsole console, Task<T> task)
    {
        var dots = false;
        while (await Task.WhenAny(task, Task.Delay(500)) != task)
            if (!Suppressed.TryGetValue(console, out _))
            {
                console.Error.Write(".");
                dots = true;
            }
        if (dots) console.Error.WriteLine();
        return await task;
    }

    /// <summary>Writes a dot to stderr for each progress report, until output is suppressed.</summary>
    public static IProgress<Deployment.Repository.RepositoryProgressInfo> RepositoryProgress(this IConsole console) =>
        new Progress<Deployment.Repository.RepositoryProgressInfo>(p => { if (!Suppressed.TryGetValue(console, out _)) console.Error.Write("."); });

    /// <summary>Stops progress output, so that stdout holds only the result.</summary>
    public static void SuppressContinuousOutput(this IConsole console) => Suppressed.AddOrUpdate(console, true);

    public static void ResetTerminalForeground(this IConsole console)
    {
        if (!console.IsOutputRedirected) Console.ResetColor();
    }

    /// <summary>Shows the options and reads a number from stdin; an empty line or end of input takes the default. Returns the option's value.</summary>
    public static string PromptList(this IConsole console, PromptSettings settings)
    {
        console.Out.WriteLine($"{settings.Title}: {settings.Message}");
        foreach (var option in settings.Options)
            console.Out.WriteLine($"  {option.Key}) {option.Value} - {option.Description}{(option.Key == settings.Default ? " (default)" : "")}");
        while (true)
        {
            console.Out.Write($"{settings.Title} [{settings.Default}]: ");
            var line = Console.In.ReadLine()?.Trim();
            var key = string.IsNullOrEmpty(line) ? settings.Default : int.TryParse(line, out var n) ? n : -1;
            if (settings.Options.FirstOrDefault(o => o.Key == key) is { } chosen)
                return chosen.Value;
        }
    }

    /// <summary>Asks a yes/no question on stdout and reads the answer from stdin; only "y" or "yes" is yes.</summary>
    public static bool PromptYesNo(this IConsole console, string message)
    {
        console.Out.Write($"{message} [y/N] ");
        return Console.In.ReadLine()?.Trim().ToLowerInvariant() is "y" or "yes";
    }

    /// <summary>Writes the text to the file (and names it on stdout), or to stdout without a file.</summary>
    public static async Task WriteAllText(this IConsole console, FileInfo? file, string text)
    {
        if (file == null)
        {
            console.Out.Write(text);
            return;
        }
        await File.WriteAllTextAsync(file.FullName, text);
        console.Out.WriteLine($"Output written to {file.FullName}");
    }
}

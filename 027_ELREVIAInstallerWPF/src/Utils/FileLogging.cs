/*
 * Collects the log lines of all loggers in memory and appends them to one file when WriteAsync is
 * called. The provider sets itself as Current, and the static extensions read only that, not the
 * logger or factory they are called on.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF;

/// <summary>Keeps the run's log lines and writes them to <see cref="FilePath"/> when the program ends.</summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// A concurrent queue, since loggers may write from any thread; WriteAsync drains it.
    /// </summary>
    private readonly ConcurrentQueue<string> _lines = new();

    public FileLoggerProvider(string directory)
    {
        // The file name carries the provider's creation time to the second.
        FilePath = Path.Combine(Path.GetFullPath(directory), $"installer-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        Current = this;
    }

    /// <summary>The provider of this run, if file logging is on.</summary>
    public static FileLoggerProvider? Current { get; private set; }

    public string FilePath { get; }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public async Task WriteAsync(IFileSystem fileSystem)
    {
        // Drains only the lines queued now; lines logged afterwards wait for a later call.
        var lines = new List<string>();
        while (_lines.TryDequeue(out var line)) lines.Add(line);
        // When nothing was logged, no file or directory is created.
        if (lines.Count == 0) return;
        fileSystem.Directory.CreateDirectory(fileSystem.Path.GetDirectoryName(FilePath)!);
        // Appends, so repeated calls add to the same file.
        await fileSystem.File.AppendAllLinesAsync(FilePath, lines).ConfigureAwait(false);
    }

    public void Dispose() { }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not supported, so null is returned.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Every level except None is recorded.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;
        /// <summary>
        /// The exception's full text follows the message on a new line.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => provider._lines.Enqueue($"{DateTime.Now:O} [{logLevel}] {category}: {formatter(state, exception)}{(exception is null ? "" : Environment.NewLine + exception)}");
    }
}

public static class FileLoggerExtensions
{
    /// <summary>The file the run's log goes to, null without file logging.</summary>
    public static FileLoggerProvider? GetFileLogger(this ILogger logger) => FileLoggerProvider.Current;

    public static Task WriteToFile(this ILoggerFactory loggerFactory, IFileSystem fileSystem)
        => FileLoggerProvider.Current?.WriteAsync(fileSystem) ?? Task.CompletedTask;
}

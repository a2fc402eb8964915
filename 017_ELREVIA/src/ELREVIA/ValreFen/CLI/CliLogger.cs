using Microsoft.Extensions.Logging;

namespace ELREVIA.ValreFen.CLI;

/// <summary>Writes the installer's log to stderr: warnings and errors, with verbose also information.</summary>
internal sealed class CliLogger(bool verbose = true) : ILogger
{
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => logLevel >= (verbose ? LogLevel.Information : LogLevel.Warning);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (IsEnabled(logLevel)) Console.Error.WriteLine(formatter(state, exception));
    }
}

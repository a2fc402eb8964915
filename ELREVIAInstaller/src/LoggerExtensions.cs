using System.Runtime.CompilerServices;
using ELREVIA.Installer.Models;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer;

public static class LoggerExtensions
{
    /// <summary>A log scope named after the calling method, so its log lines can be told apart.</summary>
    public static IDisposable MethodScope(this ILogger logger, [CallerMemberName] string method = "")
        => logger.BeginScope(method) ?? Disposable.Empty;

    /// <summary>A log scope for the run of <paramref name="plan"/>.</summary>
    public static IDisposable BeginPluginScope(this ILogger logger, InstallerPlan plan)
        => logger.BeginScope("Plan {PlanName}", plan.Name) ?? Disposable.Empty;

    private sealed class Disposable : IDisposable
    {
        public static readonly Disposable Empty = new();
        public void Dispose() { }
    }
}

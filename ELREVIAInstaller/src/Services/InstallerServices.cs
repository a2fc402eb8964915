using ELREVIA.Installer.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.Services;

public interface IInstallerServices
{
    OperatingSystem GetSystemCapabilities();
}

/// <summary>The installer's view of the machine and of the configured repositories.</summary>
public sealed class InstallerServices(IServiceProvider services) : IInstallerServices
{
    /// <summary>The services of the last run that asked for them (the CLI's binding helpers have no provider of their own).</summary>
    public static InstallerServices? Current { get; private set; }

    public IServiceProvider Services { get; } = services;

    public OperatingSystem GetSystemCapabilities() => Environment.OSVersion;

    /// <summary>A 64-bit system runs 32- and 64-bit setups, a 32-bit one only 32-bit setups.</summary>
    public static bool Supports(OperatingSystem system, int? bit) => bit is null or 32 || bit == 64 && Environment.Is64BitOperatingSystem;

    internal InstallerServices MakeCurrent() => Current = this;
}

public sealed class InstallerServicesProvider(IServiceProvider services)
{
    public IInstallerServices GetService() => new InstallerServices(services).MakeCurrent();
}

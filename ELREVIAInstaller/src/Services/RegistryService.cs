/*
 * Reports the product, release and version strings of the entry assembly, or of this assembly when
 * GetEntryAssembly returns null, and whether the process is privileged.
 */
using System.Reflection;

namespace ELREVIA.Installer.Services;

/// <summary>Product, release and version data of the running installer, and whether it runs elevated.</summary>
public interface IRegistryService
{
    string ProductName { get; }
    string ReleaseString { get; }
    string VersionString { get; }
    bool IsElevated { get; }
}

public sealed class RegistryService : IRegistryService
{
    private readonly Assembly _assembly = Assembly.GetEntryAssembly() ?? typeof(RegistryService).Assembly;

    public string ProductName => _assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? _assembly.GetName().Name ?? "";
    /// <summary>
    /// Release falls back to VersionString when the informational version attribute is absent, and
    /// VersionString falls back to an empty string when the assembly name has no version.
    /// </summary>
    public string ReleaseString => _assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? VersionString;
    public string VersionString => _assembly.GetName().Version?.ToString() ?? "";
    public bool IsElevated => Environment.IsPrivilegedProcess;
}

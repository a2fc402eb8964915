using System.Diagnostics;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services;

/// <summary>How a Windows service of an installation is set up: removed, or installed with the given start type.</summary>
public enum WinInstall { Remove, Disabled, Manual, Automatic }

/// <summary>The outcome of one service step.</summary>
public sealed record ServiceResult(bool Success, string? Message);

/// <summary>The Windows services of installations (control service, WIN service, default gateway), set up with the system's "sc" tool.</summary>
public sealed partial class InstallationManagerFactory
{
    public const string ControlServiceName = "ElreviaControlService";
    public const string WinServiceName = "ElreviaControlWin";
    public const string DefaultGatewayServiceName = "ElreviaGateway";

    /// <summary>Removes, or installs from the installation's folder ("&lt;service name&gt;.exe"), the chosen services; one result per service.</summary>
    public async Task<IReadOnlyList<ServiceResult>> WinServiceInstall(WinInstall mode, Installation? installation, bool controlService, bool winService)
    {
        var results = new List<ServiceResult>();
        foreach (var name in new[] { controlService ? ControlServiceName : null, winService ? WinServiceName : null }.OfType<string>())
        {
            if (mode == WinInstall.Remove)
                results.Add(await Sc(CancellationToken.None, "delete", name).ConfigureAwait(false));
            else if (installation is null)
                results.Add(new ServiceResult(false, $"No installation given for the service {name}."));
            else
                results.Add(await Sc(CancellationToken.None, "create", name, "binPath=", Path.Combine(installation.Id.Location, name + ".exe"),
                    "start=", mode switch { WinInstall.Disabled => "disabled", WinInstall.Manual => "demand", _ => "auto" }).ConfigureAwait(false));
        }
        return results;
    }

    public Task<ServiceResult> StartDefaultGatewayInstallation(CancellationToken cancellationToken) => Sc(cancellationToken, "start", DefaultGatewayServiceName);

    public Task<ServiceResult> StopDefaultGatewayInstallation(CancellationToken cancellationToken) => Sc(cancellationToken, "stop", DefaultGatewayServiceName);

    private static async Task<ServiceResult> Sc(CancellationToken cancellationToken, params string[] arguments)
    {
        if (!OperatingSystem.IsWindows())
            return new ServiceResult(false, "Windows services exist on Windows only.");
        var info = new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        using var process = Process.Start(info)!;
        var output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return new ServiceResult(process.ExitCode == 0, process.ExitCode == 0 ? null : output.Trim());
    }
}

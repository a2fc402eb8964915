/*
 * Lists the setups of the configured repositories that this machine can install, and creates an
 * installation from one of them. Targets filters the factory context's setups by version and
 * bitness and wraps each kept setup in a SetupTarget that shares the same factory.
 */
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services;

public interface IInstallationTargetProvider
{
    IEnumerable<SetupTarget> Targets { get; }
}

/// <summary>The setups of the configured repositories that this system runs.</summary>
public sealed class InstallationTargetProvider(InstallationFactory factory) : IInstallationTargetProvider
{
    /// <summary>
    /// Setups whose version does not parse as a semantic version are dropped here, so
    /// InstallerVersion's null-forgiving read holds for every target.
    /// </summary>
    public IEnumerable<SetupTarget> Targets => factory.Context.Setups()
        .Where(s => s.SemanticVersion is not null && InstallerServices.Supports(Environment.OSVersion, s.ProductId.Bit)).Select(s => new SetupTarget(factory, s));
}

public sealed class SetupTarget(InstallationFactory factory, SetupArtifact setup)
{
    public SemanticVersion InstallerVersion => setup.SemanticVersion!;

    /// <summary>Creates an installation of the setup, named after it, in the settings' installation folder (else the user's).</summary>
    public async Task<string> CreateInstallationAsync()
    {
        // The settings' folder is tried before the user's; when neither resolves, the method
        // throws and nothing is created.
        var folder = InstallationPathResolver.TryResolve(SetupArtifactsPath.Settings, out var settings) ? settings
            : InstallationPathResolver.TryResolve(SetupArtifactsPath.Users, out var users) ? users : throw new InvalidOperationException("No installation folder is known.");
        var pending = await factory.CreateAsync(setup.PatchId, InstallationLocation.FromAdditionalFolder(folder), [], o => o.Name = setup.PatchId.ToString()).ConfigureAwait(false);
        pending.Create(null);
        return pending.Directory;
    }
}

/*
 * Installs a setup given as a folder. FromDirectory turns the folder into a setup artifact by
 * reading its last four path segments. Install then picks the destination and asks the factory for
 * a pending installation. If that folder is not empty, it asks before going on, then creates the
 * installation and opens it. I/O, invalid-operation, cancellation and access errors come back in
 * the result instead of being thrown, while other exceptions propagate.
 */
using Deployment.Repository.Setup;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services.Repositories;
using ELREVIA.Installer.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELREVIA.Installer.Services;

public sealed class SetupInstallationServicesOptions
{
    public ILogger Logger { get; set; } = NullLogger.Instance;
}

/// <summary>Asks the user a yes/no question.</summary>
public sealed class PromptService
{
    public Func<string, bool>? ShowPrompt { get; set; }
}

/// <summary>What a setup installation works with: logger, prompt, licence and a factory without configured repositories.</summary>
public sealed class SetupInstallationServices(ILogger logger)
{
    public ILogger Logger { get; } = logger;
    public PromptService Prompt { get; } = new();
    public LicenseService License { get; } = new();
    /// <summary>
    /// Each services instance gets its own factory, built over providers that have not been
    /// configured.
    /// </summary>
    internal InstallationFactory Factory { get; } = new(new InstallerContext(new SetupRepositoryProvider(), new PackageRepositoryProvider()));
}

public sealed class SetupInstallationOptions
{
    public string? InstallationPath { get; set; }
    /// <summary>Without an installation path, the installation is not put into a known installations folder.</summary>
    public bool NoAdditionalFolder { get; set; }
    /// <summary>Asks (message, error, title) whether to go on.</summary>
    public Func<string, Exception?, string, bool>? Prompt { get; set; }
}

public sealed record SetupInstallationResult(Installation? Installation, Exception? Exception)
{
    public bool Failed => Exception is not null;
}

/// <summary>Creates an installation from a setup given as a folder or a file of a setup folder (&lt;product&gt;/&lt;generation&gt;/&lt;bits&gt;/&lt;patch.hotfix.build&gt;/).</summary>
public static class SetupInstallationService
{
    /// <summary>
    /// The caller's callback may set a logger; if it sets none, the services log nowhere.
    /// </summary>
    public static SetupInstallationServices CreateServices(Action<SetupInstallationServicesOptions> configure)
    {
        var options = new SetupInstallationServicesOptions();
        configure(options);
        return new SetupInstallationServices(options.Logger);
    }

    public static async Task<SetupInstallationResult> Install(SetupInstallationOptions options, SetupInstallationServices services, Target_TargetDirectory target)
    {
        try
        {
            var setup = FromDirectory(target.SetupDirectory);
            var path = target.GetDestination(options.InstallationPath);
            var name = path is null ? $"{setup.Key.ProductName} {setup.Key.VersionString}.{setup.Version.Value}" : Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            // This takes the first SetupArtifactsPath value, in enum order, that resolves to a
            // folder, or null if none does.
            var known = Enum.GetValues<SetupArtifactsPath>().Select(s => InstallationPathResolver.TryResolve(s, out var f) ? f : null).FirstOrDefault(f => f is not null);
            // An explicit path wins. Otherwise the known folder is used, unless NoAdditionalFolder
            // is set. When neither applies, the throw is caught below and returned as a failed
            // result.
            var location = path is not null ? InstallationLocation.FromCustomFolder(new DirectoryInfo(path))
                : !options.NoAdditionalFolder && known is not null ? InstallationLocation.FromAdditionalFolder(known)
                : throw new InvalidOperationException("No installation path is given.");
            var pending = await services.Factory.CreateAsync(setup, location, Array.Empty<int>(), o => o.Name = name).ConfigureAwait(false);
            // Without an options prompt, the prompt service answers, and if it has no callback the
            // answer is no, which cancels installing into a non-empty folder.
            var prompt = options.Prompt ?? ((m, _, _) => services.Prompt.ShowPrompt?.Invoke(m) ?? false);
            // A missing or empty folder needs no confirmation, and a refusal returns an
            // OperationCanceledException as the result.
            if (Directory.Exists(pending.Directory) && Directory.EnumerateFileSystemEntries(pending.Directory).Any()
                && !prompt($"The folder '{pending.Directory}' is not empty. Install into it?", null, "Installation"))
                throw new OperationCanceledException($"The installation into '{pending.Directory}' was cancelled.");
            services.Logger.LogInformation("Creating the installation {Name} of setup {Setup} in {Directory}", name, setup.Directory, pending.Directory);
            pending.Create(null);
            // The installation is reopened from its folder, so the result reflects what was
            // written to disk.
            return new(services.Factory.Open(pending.Directory), null);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException or UnauthorizedAccessException)
        {
            return new(null, ex);
        }
    }

    /// <summary>The setup in its folder, as an artifact of a setup repository over the folder's root.</summary>
    internal static SetupArtifact FromDirectory(DirectoryInfo directory)
    {
        var parts = new List<string>();
        // This collects at most four folder names, innermost first. For example,
        // C:\R\P\2\x64\1.0.5 gives ["1.0.5", "x64", "2", "P"].
        for (var d = directory; d is not null && parts.Count < 4; d = d.Parent) parts.Add(d.Name);
        // A path with fewer than four levels, or a folder that does not exist, is rejected.
        if (parts.Count < 4 || !directory.Exists) throw new InvalidOperationException($"'{directory.FullName}' is no setup folder <product>/<generation>/<bits>/<patch.hotfix.build>.");
        // The root is the folder above the product folder; in the example above, that is C:\R. If
        // the product level is itself a drive root, there is nothing above it and this throws.
        var root = directory.Parent!.Parent!.Parent!.Parent?.FullName ?? throw new InvalidOperationException($"'{directory.FullName}' has no setup repository root.");
        // The repository is named after its root and is not public.
        var repository = new LocalSetupRepository(root, false, root, new InstallerEnvironment());
        // With no channel set, the entry serves every channel.
        return new SetupArtifact(new ChannelRepository<ISetupRepository>(repository, root, false, null, null), new SetupKey(parts[1], parts[2], parts[3]), new SetupVersion(parts[0]));
    }
}

/*
 * Creates installation folders in two phases. CreateAsync picks a setup and downloads each
 * requested add-on into memory, then returns a PendingInstallation. Create writes the setup files,
 * the add-on files and the description to disk. Nothing is written to the target folder before
 * Create is called. FindInKnownDirectories and Open give access to installations already on disk,
 * which are recognised by their description file.
 */
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services;

/// <summary>Creates installation folders from the configured setups and add-ons, and finds existing ones.</summary>
public sealed class InstallationFactory(InstallerContext context)
{
    internal InstallerContext Context => context;

    /// <summary>Every installation folder inside the known parent folders (see InstallationPathResolver).</summary>
    public IEnumerable<Installation> FindInKnownDirectories() =>
        Enum.GetValues<SetupArtifactsPath>()
            .Select(s => InstallationPathResolver.TryResolve(s, out var folder) ? Path.GetFullPath(folder) : null)
            .Where(f => f != null && Directory.Exists(f)).Distinct()
            .SelectMany(f => Directory.GetDirectories(f!).OrderBy(d => d, StringComparer.Ordinal))
            .Where(IsInstallation).Select(d => new Installation(this, d));

    /// <summary>
    /// A folder counts as an installation only because this description file is present; Create
    /// refuses any folder that passes this test.
    /// </summary>
    public static bool IsInstallation(string directory) => File.Exists(Path.Combine(directory, InstallationDescription.FileName));

    public Installation Open(string directory) => new(this, directory);

    /// <summary>Picks the newest setup that fits the id and the system and the newest version of each add-on in the setup's channel.</summary>
    public async Task<PendingInstallation> CreateAsync(ProductId id, InstallationLocation location, IReadOnlyCollection<int> addOns, Action<InstallationOptions> configure)
        => await CreateAsync(FindSetup(id), location, addOns, configure).ConfigureAwait(false);

    /// <summary>The newest setup that fits the id and the system; an error when none does.</summary>
    public SetupArtifact FindSetup(ProductId id)
    {
        var system = Environment.OSVersion;
        var candidates = context.Setups().Where(s => id.Matches(s.Key, s.Version.Value, s.Repository.Channel) && InstallerServices.Supports(system, s.ProductId.Bit)).ToList();
        // OrderBy is stable, so among setups with equal versions LastOrDefault takes the one
        // listed last. Setups without a semantic version sort as the minimum and are picked only
        // when no versioned setup fits.
        return candidates.OrderBy(s => s.SemanticVersion ?? SemanticVersion.MinSemanticVersion).LastOrDefault()
               ?? throw new InvalidOperationException($"No setup in the configured repositories suits {id}.");
    }

    /// <summary>An installation of the given setup with the newest version of each add-on in the setup's channel.</summary>
    public async Task<PendingInstallation> CreateAsync(SetupArtifact setup, InstallationLocation location, IReadOnlyCollection<int> addOns, Action<InstallationOptions> configure)
    {
        var options = new InstallationOptions();
        // The caller's configure runs before the description is built, so the Name and Priority it
        // sets are copied into it.
        configure(options);
        // GenerationCount counts the setups of the same key in this setup's repository that have
        // minor version 0 and are not newer than this one. For example, with versions 1.0.0,
        // 1.2.0, 2.0.0 and 3.0.0 and this setup at 2.0.0, the count is 2. AdditionalFolder is set
        // only when the setup folder has an "AddOns" subfolder.
        var description = new InstallationDescription
        {
            Name = options.Name, Priority = options.Priority, ProductName = setup.Key.ProductName, Generation = setup.Key.VersionString,
            Variant = setup.Key.Variant, Version = setup.Version.Value, Channel = setup.Repository.Channel, Repository = setup.Repository.Name,
            SetupDirectory = setup.Directory, AdditionalFolder = System.IO.Directory.Exists(Path.Combine(setup.Directory, "AddOns")) ? "AddOns" : null,
            GenerationCount = InstallerContext.Setups(new[] { setup.Repository }).Count(s => s.Key.Equals(setup.Key) && s.SemanticVersion is { Minor: 0 } v && v <= setup.SemanticVersion!)
        };
        var files = new List<(string Name, byte[] Content)>();
        // Packages are narrowed once to the setup's channel and numeric product id; each add-on
        // number then takes its newest version from this list.
        var packages = context.Packages().Where(p => p.Fits(setup.Repository.Channel, setup.ProductId.NumericId)).ToList();
        foreach (var number in addOns)
        {
            // The first missing add-on number aborts the whole call. The downloads made before it
            // are dropped and no folder is created.
            var package = packages.Where(p => p.Id == number).MaxBy(p => p.Version)
                          ?? throw new InvalidOperationException($"Add-on {number} is not in a package repository of channel '{setup.Repository.Channel}'.");
            using var download = await package.Repository.Repository.GetContentAsync(package.Key, package.Version).ConfigureAwait(false)
                                 ?? throw new InvalidOperationException($"Add-on {number} {package.Version} could not be read.");
            // The package bytes are kept in memory until Create writes them under the add-on's
            // file name.
            var (addOn, content) = Installation.ReadAddOn(package.Repository.Repository.PackageHandler, download);
            files.Add((addOn.File, content));
            description.AddOns.Add(addOn);
        }
        // location.Resolve turns the chosen name into the target folder.
        return new PendingInstallation(location.Resolve(options.Name), description, files);
    }
}

/// <summary>An installation chosen but not yet on disk.</summary>
public sealed class PendingInstallation
{
    private readonly IReadOnlyList<(string Name, byte[] Content)> _files;

    internal PendingInstallation(string directory, InstallationDescription description, IReadOnlyList<(string Name, byte[] Content)> files)
    {
        Directory = directory;
        Description = description;
        _files = files;
    }

    public string Directory { get; }
    internal InstallationDescription Description { get; }

    /// <summary>Copies the setup's files and the add-on packages into the folder and writes its description.</summary>
    public void Create(string? startArgs)
    {
        // This check runs before any write, so an existing installation is never overwritten.
        if (InstallationFactory.IsInstallation(Directory))
            throw new IOException($"An installation already exists in '{Directory}'.");
        System.IO.Directory.CreateDirectory(Directory);
        var source = Description.SetupDirectory!;
        // The whole setup tree is copied recursively, keeping relative paths and overwriting files
        // already in the target folder.
        foreach (var file in System.IO.Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Directory, Path.GetRelativePath(source, file));
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        // Add-on files are written after the setup files, so an add-on path that matches a setup
        // file replaces it. Each name is relative to the installation folder.
        foreach (var (name, content) in _files)
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Directory, name))!);
            File.WriteAllBytes(Path.Combine(Directory, name), content);
        }
        // The description, including the start arguments, is saved only after every file is in
        // place.
        Description.StartArgs = startArgs;
        Description.Save(Directory);
    }
}

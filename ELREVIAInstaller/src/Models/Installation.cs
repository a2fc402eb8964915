using System.Diagnostics;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Services;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models;

public sealed record InstallationId(string Location);
public sealed record InstallationVersion(string Value, string Product, string? Variant, string? DownloadDirectory, string? RemoteTarget);
public sealed record UninstallerInfo(string FilePath, string FileName, string? FileDescription, string FileType, string? LegalCopyright, string? ProductVersion, string? ProductName);

public sealed record AddOnKey(int Id, string Value);
public sealed record AddOnVersion(SemanticVersion Value);
public sealed record AddOnName(string Value);
public sealed record AddOnVendor(string Value);

/// <summary>An add-on installed in an installation.</summary>
public sealed class AddOn(AddOnKey key, AddOnVersion version, AddOnName name, AddOnVendor vendor, string category, string hash, Func<bool> isOutdated)
{
    private readonly Lazy<bool> _isOutdated = new(isOutdated);
    public AddOnKey AddOnKey { get; } = key;
    public AddOnVersion AddOnVersion { get; } = version;
    public AddOnName AddOnName { get; } = name;
    public AddOnVendor AddOnVendor { get; } = vendor;
    public string AddOnCategory { get; } = category;
    public string AddOnHash { get; } = hash;
    /// <summary>A newer version of the add-on is in a repository of the installation's channel.</summary>
    public bool IsOutdated => _isOutdated.Value;
    /// <summary>The add-on's package id.</summary>
    public ArtifactId<PackageKey, SemanticVersion> ArtifactId => new(Installation.ParseKey(AddOnKey.Value), AddOnVersion.Value);
    public Guid? ProductFamilyId => ArtifactId.Key.Id;
    public string? ProductId => ArtifactId.Key.Id2;
    /// <summary>Copies the add-on's package (and those it references) from the channel's repositories into <paramref name="folder"/>.</summary>
    public Task<string> InstallDownloadInSetup(string folder, string channel) => new PackageInfo(ArtifactId).DownloadPackageWithDependencies(channel, new RepositoryProgress(), folder);
    /// <summary>The add-on's package file in the installation.</summary>
    public string? Path { get; init; }
    public PackageKey PackageKey => ArtifactId.Key;
    public SemanticVersion Version => AddOnVersion.Value;
    public AddOnStatus Status => Path is null || File.Exists(Path) ? AddOnStatus.Valid : AddOnStatus.Missing;
    /// <summary>The packages the installed add-on's manifest references; none for an add-on that is not installed.</summary>
    public ICollection<PackageReference> Dependencies => Path is { } file && File.Exists(file) ? LocalPackageHandler.ReadManifest(file).References ?? [] : [];
}

/// <summary>The file "installation.json" that describes an installation folder.</summary>
internal sealed class InstallationDescription
{
    public const string FileName = "installation.json";
    public string Name { get; set; } = "";
    public Priority Priority { get; set; }
    public string ProductName { get; set; } = "";
    public string Generation { get; set; } = "";
    public string Variant { get; set; } = "";
    public string Version { get; set; } = "";
    public string? Channel { get; set; }
    public string Repository { get; set; } = "";
    public string? SetupDirectory { get; set; }
    public int GenerationCount { get; set; }
    public string? StartArgs { get; set; }
    public List<AddOnDescription> AddOns { get; set; } = new();
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public Customization.Settings? Settings { get; set; }
    public string? Profile { get; set; }
    /// <summary>The folder (relative to the installation) that its additional packages are taken from; none when its setup has no fixed one.</summary>
    public string? AdditionalFolder { get; set; }

    public void Save(string directory) => File.WriteAllText(Path.Combine(directory, FileName), JsonConvert.SerializeObject(this, Formatting.Indented));
}

internal sealed class AddOnDescription
{
    public int Id { get; set; }
    public string Key { get; set; } = "";
    public string Version { get; set; } = "";
    public string Name { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Category { get; set; } = "";
    public string Hash { get; set; } = "";
    public string File { get; set; } = "";
}

/// <summary>An installation: a folder with an "installation.json" naming its product, setup version, channel and add-ons.</summary>
public sealed partial class Installation
{
    private readonly InstallationFactory _factory;

    /// <summary>The installation in the folder; with a description, the installation it describes (not yet written to the folder).</summary>
    internal Installation(InstallationFactory factory, string directory, InstallationDescription? description = null)
    {
        _factory = factory;
        Id = new InstallationId(directory);
        try
        {
            Description = description ?? JsonConvert.DeserializeObject<InstallationDescription>(File.ReadAllText(Path.Combine(directory, InstallationDescription.FileName)))
                          ?? throw new InvalidDataException("The description is empty.");
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidDataException)
        {
            Error = $"{InstallationDescription.FileName}: {ex.Message}";
            Description = new InstallationDescription();
        }
        ProductId = ProductId.FromVariant(Description.ProductName, Description.Generation, Description.Variant);
        Version = new InstallationVersion($"{Description.Generation}.{Description.Version}", Description.ProductName, Description.Variant, Description.SetupDirectory, Description.Channel);
        var uninstaller = Path.Combine(directory, "Uninstall.exe");
        if (File.Exists(uninstaller))
        {
            var info = FileVersionInfo.GetVersionInfo(uninstaller);
            Uninstaller = new UninstallerInfo(uninstaller, Path.GetFileName(uninstaller), info.FileDescription, "Executable", info.LegalCopyright, info.ProductVersion, info.ProductName);
        }
    }

    internal InstallationDescription Description { get; }
    public InstallationId Id { get; }
    public string? Error { get; }
    public string Name => Description.Name;
    public string? Channel => Description.Channel;
    public ProductId ProductId { get; }
    public string RepositoryId => Description.Repository;
    public InstallationVersion Version { get; }
    public UninstallerInfo? Uninstaller { get; }
    /// <summary>The add-ons as the installation holds them now (read anew each time, so add-ons installed or uninstalled through this object are seen).</summary>
    public IReadOnlyList<AddOn> AddOns => Description.AddOns.Select(a => new AddOn(new AddOnKey(a.Id, a.Key), new AddOnVersion(SemanticVersion.Parse(a.Version)), new AddOnName(a.Name), new AddOnVendor(a.Vendor), a.Category, a.Hash,
        () => _factory.Context.Packages().Any(p => p.Id == a.Id && p.Version > SemanticVersion.Parse(a.Version) && p.Fits(Channel, NumericId))) { Path = Path.Combine(Id.Location, a.File) }).ToList();
    public int NumericId => ProductId.NumericId;
    /// <summary>How many setup generations (hotfix 0) of the product line were known up to the installed one.</summary>
    public int GenerationCount => Description.GenerationCount;
    public bool IsCompatible => Error is null && (ProductId.Bit is 32 || ProductId.Bit is 64 && Environment.Is64BitOperatingSystem);

    public AddOnSupport GetAddOnSupport(OperatingSystem system) => new(this, _factory.Context);
}

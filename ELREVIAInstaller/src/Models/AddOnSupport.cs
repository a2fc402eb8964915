using System.Reactive.Linq;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.Models;

public sealed record ArtifactKey(int Id, ProductId? Value);
public sealed record ArtifactProduct(int Value);
public sealed record ArtifactVariant(string Value);

public sealed record ArtifactVersion(int Id, ArtifactProduct? Product, SemanticVersion Value)
{
    public override string ToString() => Value.ToString();
}

/// <summary>A setup (Key.Value is its product line) or an add-on (Key.Id is its number) in a repository of a channel (Variant).</summary>
public sealed record RepositoryArtifact(ArtifactKey Key, ArtifactVersion Version, ArtifactVariant? Variant);

/// <summary>Restricts a search to the setups of one product.</summary>
public sealed record SearchConstraints(string ProductName);

/// <summary>The public (Elrevia) or the private repositories.</summary>
public sealed class ArtifactRepositorySet
{
    private readonly InstallerContext _context;
    private readonly bool _public;

    internal ArtifactRepositorySet(InstallerContext context, bool isPublic) { _context = context; _public = isPublic; }

    /// <summary>
    /// All setups and add-ons of these repositories, in ascending version order. The filter's
    /// properties Patch, Hotfix and Build keep only versions with that part (1st, 2nd, 3rd). The
    /// repositories are read on the task pool: their own observables must not run on the caller's trampoline.
    /// </summary>
    public IObservable<RepositoryArtifact> Versions(object filter, SearchConstraints constraints) => Observable.Start(() =>
    {
        var parts = filter.GetType().GetProperties().ToDictionary(p => p.Name, p => Convert.ToInt32(p.GetValue(filter)));
        var setups = _context.Setups().Where(s => s.Repository.IsPublic == _public && string.Equals(s.Key.ProductName, constraints.ProductName, StringComparison.OrdinalIgnoreCase) && s.SemanticVersion is not null)
            .Select(s => new RepositoryArtifact(new ArtifactKey(s.ProductId.NumericId, s.ProductId), new ArtifactVersion(s.ProductId.NumericId, null, s.SemanticVersion!), Variant(s.Repository.Channel)));
        var packages = _context.Packages().Where(p => p.Repository.IsPublic == _public)
            .Select(p => new RepositoryArtifact(new ArtifactKey(p.Id, null), new ArtifactVersion(p.Id, p.Repository.Product is null ? null : new ArtifactProduct(ProductId.GenerationNumber(p.Repository.Product)), p.Version), Variant(p.Repository.Channel)));
        return setups.Concat(packages)
            .Where(a => Part(parts, "Patch", a.Version.Value.Major) && Part(parts, "Hotfix", a.Version.Value.Minor) && Part(parts, "Build", a.Version.Value.Patch))
            .OrderBy(a => a.Version.Value).ToList();
    }, System.Reactive.Concurrency.TaskPoolScheduler.Default).SelectMany(list => list);

    private static ArtifactVariant? Variant(string? channel) => channel is null ? null : new ArtifactVariant(channel);
    private static bool Part(Dictionary<string, int> parts, string name, int value) => !parts.TryGetValue(name, out var wanted) || wanted == value;
}

public sealed class AddOnRepositories
{
    internal AddOnRepositories(InstallerContext context) { Elrevia = new(context, true); Private = new(context, false); }
    public ArtifactRepositorySet Elrevia { get; }
    public ArtifactRepositorySet Private { get; }
}

/// <summary>Where an installation finds its updates: the configured repositories, restricted to its product.</summary>
public sealed class AddOnSupport
{
    internal AddOnSupport(Installation installation, InstallerContext context)
    {
        Installation = installation;
        Repositories = new AddOnRepositories(context);
        Constraints = new SearchConstraints(installation.ProductId.ProductName);
    }

    public Installation Installation { get; }
    public object Constraints { get; }
    public AddOnRepositories Repositories { get; }
}

/// <summary>The channel an installation was made from (its update channel).</summary>
public sealed class ChannelProvider(Installation installation, string label, string option)
{
    public IObservable<string> GetChannelAsync(OperatingSystem system) =>
        installation.Channel is { Length: > 0 } channel
            ? Observable.Return(channel)
            : Observable.Throw<string>(new InvalidOperationException($"{label}: the installation in '{installation.Id.Location}' names no channel; give {option}."));
}

using Deployment.Repository;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.Services;

/// <summary>The setups of one channel's setup repositories, by key and numeric version (setups whose version is no System.Version are left out).</summary>
public sealed class ConnectedSetupRepository(IEnumerable<SetupArtifact> setups)
{
    public IReadOnlyDictionary<ArtifactId<SetupKey, Version>, SetupArtifact> Setups { get; } = setups
        .Where(s => Version.TryParse(s.Version.Value, out _))
        .GroupBy(s => (s.Key, s.Version.Value)).Select(g => g.First())
        .ToDictionary(s => new ArtifactId<SetupKey, Version>(s.Key, Version.Parse(s.Version.Value)), s => s, ArtifactIdComparer.Instance);

    private sealed class ArtifactIdComparer : IEqualityComparer<ArtifactId<SetupKey, Version>>
    {
        public static readonly ArtifactIdComparer Instance = new();
        public bool Equals(ArtifactId<SetupKey, Version>? x, ArtifactId<SetupKey, Version>? y) => x is not null && y is not null ? x.Key.Equals(y.Key) && x.Version == y.Version : ReferenceEquals(x, y);
        public int GetHashCode(ArtifactId<SetupKey, Version> id) => HashCode.Combine(id.Key, id.Version);
    }
}

public static class SetupRepositoryProviderExtensions
{
    /// <summary>Reads the setups of the channel's repositories (the configured ones are local folders, so this only fails for missing folders).</summary>
    public static Task<ConnectedSetupRepository> CreateConnectedRepositoryFor(this ISetupRepositoryProvider provider, string channel, CancellationToken cancellationToken) =>
        Task.Run(() => new ConnectedSetupRepository(InstallerContext.Setups(provider.GetReadOnlyService().Where(r => r.Serves(channel))).ToList()), cancellationToken);
}

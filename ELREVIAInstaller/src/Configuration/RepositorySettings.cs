using System.Text.Json;

namespace ELREVIA.Installer.Configuration;

/// <summary>A repository server interface named in the embedded repository settings, with the secret it is accessed with.</summary>
public sealed class RepositoryInterface
{
    public string Name { get; set; } = "";
    public string? Secret { get; set; }
}

/// <summary>The embedded repository settings file: the server interfaces (the repositories themselves are read as configuration).</summary>
public sealed class RepositorySettings
{
    public List<RepositoryInterface> Interfaces { get; set; } = new();
}

/// <summary>The secrets of the repository interfaces, held in memory for the run.</summary>
public sealed class InMemorySecretStore(IEnumerable<RepositoryInterface> interfaces)
{
    private readonly Dictionary<string, string?> _secrets = interfaces.ToDictionary(i => i.Name, i => i.Secret);
}

public static class JsonUtils
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Reads the stream to its end as JSON.</summary>
    public static T? Deserialize<T>(Stream stream) => JsonSerializer.Deserialize<T>(stream, Options);
}

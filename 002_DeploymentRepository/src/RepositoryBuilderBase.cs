/*
 * Builds repositories from configuration in two passes: all storage sections first, then each
 * repository section, matched by its kind to constructors registered through Use. Partly filled
 * dictionaries are passed along, so each item sees only the storages and repositories defined
 * before it. Only public repositories are returned.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Deployment.Common;
using Deployment.Storage;

using Microsoft.Extensions.Configuration;

namespace Deployment.Repository;

public abstract class RepositoryBuilderBase<TKey, TVersion, TRepository>
    where TRepository : IRepository<TKey, TVersion>
{
    private readonly IConfiguration _configuration;
    private readonly string _artifactKind;
    private readonly IEnvironment _environment;

    /// <summary>
    /// Kind names are matched without regard to case; Use fills both tables together.
    /// </summary>
    private readonly Dictionary<string, RepositoryConstructor> _repositoryConstructors = new Dictionary<string, RepositoryConstructor>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ConfigurationConstructor> _configurationConstructors = new Dictionary<string, ConfigurationConstructor>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The default hook does nothing until ConfigureStorages replaces it; it runs once per storage
    /// section.
    /// </summary>
    private Action<StorageBuilder> _configureStorages = _ =>
    {
    };

    protected RepositoryBuilderBase(IConfiguration configuration, string artifactKind, IEnvironment environment)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _artifactKind = artifactKind ?? throw new ArgumentNullException(nameof(artifactKind));
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
    }

    public RepositoryBuilderBase<TKey, TVersion, TRepository> ConfigureStorages(Action<StorageBuilder> configureStorages)
    {
        _configureStorages = configureStorages ?? throw new ArgumentNullException(nameof(configureStorages));
        return this;
    }

    /// <summary>
    /// Registering a kind again replaces its earlier constructors.
    /// </summary>
    protected RepositoryBuilderBase<TKey, TVersion, TRepository> Use<TConfiguration>(string repositoryKind, Func<TConfiguration, IEnvironment, TRepository> constructor) where TConfiguration : RepositoryConfigurationBase<TKey, TVersion>
    {
        if (repositoryKind == null) throw new ArgumentNullException(nameof(repositoryKind));
        _repositoryConstructors[repositoryKind] = configuration => constructor((TConfiguration)configuration, _environment);
        _configurationConstructors[repositoryKind] = (section, storages, repositories) =>
        {
            var name = section["name"];
            var isPublic = false;
            // A missing or unparsable isPublic leaves the repository private.
            if (section["isPublic"] != null) bool.TryParse(section["isPublic"], out isPublic);
            // Binds the section onto the configuration type, then overwrites the four common
            // values the builder owns.
            var configuration = (TConfiguration)section.Get(typeof(TConfiguration));
            configuration.Name = name;
            configuration.IsPublic = isPublic;
            configuration.Storages = storages;
            // Repositories are upcast into a new dictionary, so later additions to the builder's
            // working dictionary are not seen.
            configuration.Repositories = repositories.ToDictionary(kvp => kvp.Key, kvp => (IRepository<TKey, TVersion>)kvp.Value);
            return configuration;
        };
        return this;
    }

    /// <summary>
    /// Storages must finish building before any repository is constructed, because repository
    /// configurations receive them.
    /// </summary>
    public async Task<ICollection<TRepository>> BuildAsync(CancellationToken cancellationToken = default) => BuildRepositories(await BuildStoragesAsync(cancellationToken)).Values.Where(r => r.IsPublic).ToArray();

    private async Task<Dictionary<string, IStorage>> BuildStoragesAsync(CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, IStorage>();
        var sections = _configuration.GetSection("storages").GetChildren();
        foreach (var section in sections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = section["name"];
            if (string.IsNullOrEmpty(name))
            {
                throw new ConfigurationErrorsException(section.Path + ": name is missing.");
            }
            var builder = new StorageBuilder(section, _environment.FileSystem, result);
            _configureStorages(builder);
            var storage = await builder.BuildAsync(cancellationToken);
            result[name] = storage;
        }
        return result;
    }

    private Dictionary<string, TRepository> BuildRepositories(Dictionary<string, IStorage> storages)
    {
        var result = new Dictionary<string, TRepository>();
        // The key is the artifact kind joined directly to "repositories", so kind "x" reads the
        // "xrepositories" section.
        var sections = _configuration.GetSection(_artifactKind + "repositories").GetChildren();
        foreach (var section in sections)
        {
            var repository = BuildRepository(section, storages, result);
            // Keyed by the repository's own Name; a later repository with the same name replaces
            // the earlier entry.
            result[repository.Name] = repository;
        }
        return result;
    }

    private TRepository BuildRepository(IConfigurationSection section, Dictionary<string, IStorage> storages, Dictionary<string, TRepository> repositories)
    {
        var kind = section["kind"];
        if (kind == null)
        {
            throw new ConfigurationErrorsException(section.Path + ": kind is missing.");
        }

        // A missing kind and an unknown kind both fail with the section path, before any binding
        // is attempted.
        _repositoryConstructors.TryGetValue(kind, out var repositoryConstructor);
        if (repositoryConstructor == null)
        {
            throw new ConfigurationErrorsException(section.Path + ": invalid kind: '" + kind + "'");
        }

        // Use fills both tables together, so a kind found above also has a configuration
        // constructor here.
        _configurationConstructors.TryGetValue(kind, out var configurationConstructor);

        try
        {
            var configuration = configurationConstructor(section, storages, repositories);

            return repositoryConstructor(configuration);
        }
        catch (Exception ex)
        {
            // Binding or construction failures are wrapped with the section path and kind, keeping
            // the original as the inner exception.
            throw new ConfigurationErrorsException($"{section.Path}: invalid configuration for '{kind}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The delegates work on object, so one table can hold constructors for different configuration
    /// types; Use casts back to the registered type.
    /// </summary>
    private delegate object ConfigurationConstructor(IConfigurationSection section, Dictionary<string, IStorage> storages, Dictionary<string, TRepository> repositories);
    private delegate TRepository RepositoryConstructor(object configuration);
}

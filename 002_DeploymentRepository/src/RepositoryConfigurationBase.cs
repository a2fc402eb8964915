/*
 * Base for repository configurations; the builder sets these four values after binding, and
 * Repositories holds only repositories declared earlier.
 */
using System.Collections.Generic;

using Deployment.Storage;

namespace Deployment.Repository;

public abstract class RepositoryConfigurationBase<TKey, TVersion>
{
    public string? Name { get; internal set; }
    public bool IsPublic { get; internal set; }
    public IReadOnlyDictionary<string, IStorage>? Storages { get; internal set; }
    public IReadOnlyDictionary<string, IRepository<TKey, TVersion>>? Repositories { get; internal set; }
}

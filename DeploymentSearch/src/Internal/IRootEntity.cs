namespace Deployment.Search.Internal;

/// <summary>
/// A row that stands for one artifact version of one repository.
/// </summary>
public interface IRootEntity
{
    string? RepositoryName { get; }
    string? ETag { get; }
}

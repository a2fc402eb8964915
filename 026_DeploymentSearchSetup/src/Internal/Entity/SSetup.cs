/*
 * Database row for a setup search entry: an integer Id plus a nullable repository name and ETag.
 */
using System.Diagnostics.CodeAnalysis;
using Deployment.Search.Internal;

namespace Deployment.Search.Setup.Internal.Entity
{
    [ExcludeFromCodeCoverage]
    public class SSetup : IRootEntity
    {
        public int Id { get; set; }
        public string? RepositoryName { get; set; }
        public string? ETag { get; set; }
    }
}

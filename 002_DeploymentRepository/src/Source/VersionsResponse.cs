/*
 * Json.NET shape of one page of versions for a key; a null ContinuationToken ends paging.
 */
namespace Deployment.Repository.Source
{
    public class VersionsResponse<TVersion>
    {
        public TVersion[]? Versions { get; set; }

        public string? ContinuationToken { get; set; }
    }
}

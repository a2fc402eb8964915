/*
 * Json.NET shape of one page of keys; a null ContinuationToken marks the last page for the paging
 * loop.
 */
namespace Deployment.Repository.Source
{
    public class KeysResponse<TKey>
    {
        public KeysItemResponse<TKey>[]? Items { get; set; }

        public string? ContinuationToken { get; set; }
    }

    public class KeysItemResponse<TKey>
    {
        public TKey? Key { get; set; }
    }
}

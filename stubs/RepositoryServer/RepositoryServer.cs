// Stand-in for the deployment repository web service (not in the first commit): serves local
// repositories over HTTP the way Deployment.Repository.Source.RemoteRepositoryBase asks for them:
// GET api/1/repositories/{urlPart}/{name}/keys|versions|metadata|content|browsedata, and search
// when the server is given a search (the query holds the serialized search criteria).
using System.Net;
using System.Reactive.Linq;
using System.Text;
using Deployment.Repository;
using Deployment.Repository.Source;
using Newtonsoft.Json;

namespace Deployment.Repository.Server;

public sealed class RepositoryServer<TKey, TVersion> : IDisposable
{
    private const int PageSize = 100;
    private readonly HttpListener _listener = new();
    private readonly IReadOnlyDictionary<string, IRepository<TKey, TVersion>> _repositories;
    private readonly JsonConverter[] _jsonConverters;
    private readonly Func<string, IDictionary<string, string>, Task<IList<ArtifactId<TKey, TVersion>>>>? _search;

    /// <summary>
    /// Listens on http://127.0.0.1:{port}/ and serves each repository under its name.
    /// </summary>
    public RepositoryServer(int port, IReadOnlyDictionary<string, IRepository<TKey, TVersion>> repositories, JsonConverter[] jsonConverters,
        Func<string, IDictionary<string, string>, Task<IList<ArtifactId<TKey, TVersion>>>>? search = null)
    {
        _search = search;
        _repositories = repositories;
        _jsonConverters = jsonConverters;
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseAddress { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var segments = context.Request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (segments.Length != 6 || segments[0] != "api" || segments[1] != "1" || segments[2] != "repositories"
                || !_repositories.TryGetValue(segments[4], out var repository) || segments[3] != repository.ArtifactHandler.UrlPart)
            {
                await WriteAsync(response, HttpStatusCode.NotFound, "text/plain", Encoding.UTF8.GetBytes("No such repository."));
                return;
            }

            var query = context.Request.QueryString;
            var parameters = query.AllKeys.Where(k => k != null).ToDictionary(k => k!, k => query[k]!);
            var handler = repository.ArtifactHandler;
            int.TryParse(query["continuationToken"], out int start);
            string? etag = context.Request.Headers["If-None-Match"]?.Trim('"');

            switch (segments[5])
            {
                case "keys":
                    var keys = await repository.EnumerateKeys().ToList();
                    await WriteJsonAsync(response, new KeysResponse<TKey>
                    {
                        Items = keys.Skip(start).Take(PageSize).Select(k => new KeysItemResponse<TKey> { Key = k }).ToArray(),
                        ContinuationToken = NextToken(start, keys.Count)
                    });
                    break;
                case "versions":
                    var versions = await repository.EnumerateVersions(handler.GetKeyFromDictionary(parameters)).ToList();
                    await WriteJsonAsync(response, new VersionsResponse<TVersion>
                    {
                        Versions = versions.Skip(start).Take(PageSize).Select(id => id.Version).ToArray(),
                        ContinuationToken = NextToken(start, versions.Count)
                    });
                    break;
                case "metadata":
                    await WriteDownloadAsync(response, await repository.GetMetadataAsync(handler.GetKeyFromDictionary(parameters), handler.GetVersionFromDictionary(parameters), etag));
                    break;
                case "content":
                    await WriteDownloadAsync(response, await repository.GetContentAsync(handler.GetKeyFromDictionary(parameters), handler.GetVersionFromDictionary(parameters), etag));
                    break;
                case "search" when _search != null:
                    var found = await _search(segments[4], parameters);
                    await WriteJsonAsync(response, new
                    {
                        Items = found.Skip(start).Take(PageSize).Select(id => new { id.Key, id.Version }).ToArray(),
                        ContinuationToken = NextToken(start, found.Count)
                    });
                    break;
                case "browsedata":
                    await WriteDownloadAsync(response, await repository.GetBrowseDataAsync(etag));
                    break;
                default:
                    await WriteAsync(response, HttpStatusCode.NotFound, "text/plain", Encoding.UTF8.GetBytes("No such resource."));
                    break;
            }
        }
        catch (Exception ex)
        {
            var status = ex is RepositoryNoSuchArtifactException ? HttpStatusCode.NotFound
                : ex is ArgumentException ? HttpStatusCode.BadRequest : HttpStatusCode.InternalServerError;
            try { await WriteAsync(response, status, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch (Exception) { }
        }
    }

    private static string? NextToken(int start, int count) => start + PageSize < count ? (start + PageSize).ToString() : null;

    private Task WriteJsonAsync(HttpListenerResponse response, object value) =>
        WriteAsync(response, HttpStatusCode.OK, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, _jsonConverters)));

    /// <summary>
    /// A null download means the client's ETag matched: 304.
    /// </summary>
    private static async Task WriteDownloadAsync(HttpListenerResponse response, RepositoryDownloadBase? download)
    {
        if (download == null)
        {
            response.StatusCode = (int)HttpStatusCode.NotModified;
            response.Close();
            return;
        }

        using (download)
        using (var stream = download.OpenStream())
        using (var data = new MemoryStream())
        {
            await stream.CopyToAsync(data);
            // Unquoted: the client keeps the header value as its ETag and quotes it in If-None-Match.
            if (download.ETag != null) response.Headers["ETag"] = download.ETag.Trim('"');
            await WriteAsync(response, HttpStatusCode.OK, download.ContentType ?? "application/octet-stream", data.ToArray());
        }
    }

    private static async Task WriteAsync(HttpListenerResponse response, HttpStatusCode status, string contentType, byte[] body)
    {
        response.StatusCode = (int)status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
        response.Close();
    }
}

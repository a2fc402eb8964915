/*
 * Converts lists of key-grouped browse entries to and from gzip-compressed, UTF-8, indented JSON
 * held in streams. The public generic methods handle the JSON, and private overloads of the same
 * name handle the compression. Both directions default to the same converter set, so localized
 * names and semantic versions round-trip.
 */
using Deployment.Repository.Versioning;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Text;
using Deployment.Repository.Metadata;

namespace Deployment.Repository;

public static class ArtifactBrowseDataHelper
{
    public static readonly JsonConverter[] MinimalRequiredJsonConverters = new JsonConverter[]
    {
        new LocalizedStringTable.Converter(),
        new SemanticVersionConverter()
    };

    /// <summary>
    /// A non-null jsonConverters array replaces the two defaults rather than adding to them;
    /// PrepareJsonConverters builds a combined array.
    /// </summary>
    public static Stream Serialize<TKey, TVersion, TArtifactBrowseData>(List<ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>> list, JsonConverter[]? jsonConverters = null)
        where TArtifactBrowseData : ArtifactBrowseData<TKey, TVersion> => Serialize(JsonConvert.SerializeObject(list, Formatting.Indented, jsonConverters ?? MinimalRequiredJsonConverters));

    private static Stream Serialize(string json)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed, which writes
        // the compressed trailer; rewinding then lets the caller read from the start.
        using (var gzipStream = new GZipStream(stream, CompressionMode.Compress, true))
        {
            gzipStream.Write(Encoding.UTF8.GetBytes(json));
        }
        stream.Position = 0;
        return stream;
    }

    public static List<ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>>? Deserialize<TKey, TVersion, TArtifactBrowseData>(Stream stream, JsonConverter[]? jsonConverters = null)
        where TArtifactBrowseData : ArtifactBrowseData<TKey, TVersion> => JsonConvert.DeserializeObject<List<ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TArtifactBrowseData>>>(Deserialize(stream), jsonConverters ?? MinimalRequiredJsonConverters);

    private static string Deserialize(Stream stream)
    {
        // Reads from the stream's current position and leaves the caller's stream open; disposing
        // the reader closes only the GZipStream.
        using (var uncompressedStream = new GZipStream(stream, CompressionMode.Decompress, true))
        using (var streamReader = new StreamReader(uncompressedStream))
        {
            return streamReader.ReadToEnd();
        }
    }

    public static JsonConverter[] PrepareJsonConverters(JsonConverter[]? additionalJsonConverters)
    {
        // With nothing to add, the shared default array itself is returned; otherwise the defaults
        // come first, followed by the additions.
        if (additionalJsonConverters == null || additionalJsonConverters.Length == 0) return MinimalRequiredJsonConverters;
        var converters = new List<JsonConverter>(MinimalRequiredJsonConverters);
        converters.AddRange(additionalJsonConverters);
        return converters.ToArray();
    }
}

/*
 * Converts package search criteria to and from JSON through a flat dictionary of strings.
 * PackageSearchCriteria fills itself from that dictionary and writes itself to it, using the
 * artifact handler in both directions.
 */
namespace Deployment.Search.Package.SearchCriteria
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Deployment.Repository;
    using Deployment.Repository.Package;
    using Deployment.Repository.Versioning;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Reads package search criteria from a JSON object in the key-value form of
    /// <see cref="PackageSearchCriteria.MaterializeFromDictionary"/> (e.g. {"id":"1001","versionRangeFrom":"1.0.0","plugIn":{"Types":[{"Guid":"..."}]}});
    /// a value that is no string stands for its JSON text. Writes the same form.
    /// </summary>
    public class UniversalSearchCriteriaJsonConverter : JsonConverter<PackageSearchCriteria>
    {
        private readonly IArtifactHandler<PackageKey, SemanticVersion> _artifactHandler;

        public UniversalSearchCriteriaJsonConverter(IArtifactHandler<PackageKey, SemanticVersion> artifactHandler) => _artifactHandler = artifactHandler;

        public override PackageSearchCriteria ReadJson(JsonReader reader, Type objectType, PackageSearchCriteria existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Each property becomes one entry: a JSON string keeps its text, and any other value
            // becomes compact JSON text. For example, "plugIn" maps to the single string
            // {"Types":[...]}, and a JSON null arrives as the text null.
            var parameters = JObject.Load(reader).Properties()
                .ToDictionary(p => p.Name, p => p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None));
            // existingValue is ignored, so every read builds new criteria.
            var criteria = new PackageSearchCriteria();
            criteria.MaterializeFromDictionary(parameters, _artifactHandler);
            return criteria;
        }

        public override void WriteJson(JsonWriter writer, PackageSearchCriteria value, JsonSerializer serializer)
        {
            var parameters = new Dictionary<string, string>();
            // Every value is written as a JSON string, which ReadJson takes back as the same text.
            value.SerializeToDictionary(parameters, _artifactHandler);
            serializer.Serialize(writer, parameters);
        }
    }
}

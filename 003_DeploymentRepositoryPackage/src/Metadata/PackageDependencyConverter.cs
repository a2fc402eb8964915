/*
 * Serializes the three package dependency kinds to JSON objects tagged with a Type property, and
 * reads them back. Writing and reading are hand-coded per kind. The reader expects properties in
 * exactly the order the writer emits them: the tag first, then Path, or PlugIn followed by
 * Version. Versions are delegated to a SemanticVersionConverter held in a field.
 */
using Deployment.Repository.Versioning;
using Newtonsoft.Json;
using System;

namespace Deployment.Repository.Package.Metadata
{
    public class PackageDependencyConverter : JsonConverter<PackageDependency>
    {
        /// <summary>
        /// Values of any other type, including null, write no token at all.
        /// </summary>
        public override void WriteJson(JsonWriter writer, PackageDependency value, JsonSerializer serializer)
        {
            if (value is MinimumProfileDependency mpd)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Type");
                writer.WriteValue("MinimumProfileDependency");
                writer.WritePropertyName("Path");
                writer.WriteValue(mpd.Path);
                writer.WriteEndObject();
            }
            else if (value is MinimumPlugInVersionDependency mpvd)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Type");
                writer.WriteValue("MinimumPlugInVersionDependency");
                writer.WritePropertyName("PlugIn");
                // The plug-in GUID is written in its string form so the reader can Guid.Parse it
                // back.
                writer.WriteValue(mpvd.PlugIn.ToString());
                writer.WritePropertyName("Version");
                _semanticVersionConverter.WriteJson(writer, mpvd.Version, serializer);
                writer.WriteEndObject();
            }
            else if (value is MaximumPlugInVersionDependency maxpvd)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Type");
                writer.WriteValue("MaximumPlugInVersionDependency");
                writer.WritePropertyName("PlugIn");
                writer.WriteValue(maxpvd.PlugIn.ToString());
                writer.WritePropertyName("Version");
                _semanticVersionConverter.WriteJson(writer, maxpvd.Version, serializer);
                writer.WriteEndObject();
            }
        }

        public override PackageDependency ReadJson(JsonReader reader, Type objectType, PackageDependency existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // The reader must sit on the object's start token when the converter is called; the
            // type tag is read next through JsonConverterHelper.
            if (reader.TokenType != JsonToken.StartObject)
            {
                throw new JsonSerializationException("Expected object start");
            }

            PackageDependency dependency = null;
            switch (JsonConverterHelper.ReadProperty<string>(reader, "type", JsonToken.String))
            {
                case "MinimumProfileDependency":
                    string path = JsonConverterHelper.ReadProperty<string>(reader, "Path", JsonToken.String);
                    dependency = new MinimumProfileDependency { Path = path };
                    break;
                case "MinimumPlugInVersionDependency":
                    // Guid.Parse throws FormatException for a malformed plug-in id, and that
                    // exception is not turned into a serialization error.
                    Guid plugIn = Guid.Parse(JsonConverterHelper.ReadProperty<string>(reader, "PlugIn", JsonToken.String));
                    // Version is read without the helper: the reader is advanced to the property
                    // name, the name is checked, and the reader is advanced again onto the value
                    // before the version converter reads it.
                    reader.Read();
                    JsonConverterHelper.CheckPropertyName(reader, "Version");
                    reader.Read();
                    SemanticVersion minimumVersion = _semanticVersionConverter.ReadJson(reader, typeof(SemanticVersion), null, false, serializer);
                    dependency = new MinimumPlugInVersionDependency { PlugIn = plugIn, Version = minimumVersion };
                    break;
                case "MaximumPlugInVersionDependency":
                    Guid maximumPlugIn = Guid.Parse(JsonConverterHelper.ReadProperty<string>(reader, "PlugIn", JsonToken.String));
                    reader.Read();
                    JsonConverterHelper.CheckPropertyName(reader, "Version");
                    reader.Read();
                    SemanticVersion maximumVersion = _semanticVersionConverter.ReadJson(reader, typeof(SemanticVersion), null, false, serializer);
                    dependency = new MaximumPlugInVersionDependency { PlugIn = maximumPlugIn, Version = maximumVersion };
                    break;
                default:
                    throw new JsonSerializationException("Unknown package dependency");
            }

            // After the last expected property the next token has to end the object, so extra or
            // reordered properties are rejected.
            reader.Read();
            if (reader.TokenType != JsonToken.EndObject)
            {
                throw new JsonSerializationException("Expected object end");
            }

            return dependency;
        }

        /// <summary>
        /// One converter instance is reused for every version that is read and written.
        /// </summary>
        private readonly JsonConverter<SemanticVersion> _semanticVersionConverter = new SemanticVersionConverter();
    }
}

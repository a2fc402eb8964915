/*
 * Maps the three package item kinds to JSON objects that hold only a Type tag, and back again. The
 * items carry no data, so the tag alone is enough to rebuild them. ReadJson expects the reader on
 * the object's start, reads the tag and then requires the object to end at once.
 */
using Newtonsoft.Json;
using System;

namespace Deployment.Repository.Package.Metadata
{
    public class PackageItemConverter : JsonConverter<PackageItem>
    {
        public override void WriteJson(JsonWriter writer, PackageItem value, JsonSerializer serializer)
        {
            // Items of other subtypes produce no output.
            if (value is VisualizationStyle)
            {
                // Each kind is written as a one-property object, for example {"Type":"PlugIn"}.
                writer.WriteStartObject();
                writer.WritePropertyName("Type");
                writer.WriteValue("VisualizationStyle");
                writer.WriteEndObject();
            }
            else if (value is VisualizationExtensions)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Type");
                writer.WriteValue("VisualizationExtensions");
                writer.WriteEndObject();
            }
            else if (value is PlugIn)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Type");
                writer.WriteValue("PlugIn");
                writer.WriteEndObject();
            }
        }

        public override PackageItem ReadJson(JsonReader reader, Type objectType, PackageItem existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType != JsonToken.StartObject)
            {
                throw new JsonSerializationException("Expected object start");
            }

            // Unknown tags throw instead of returning null, so every item read back is one of the
            // three kinds.
            PackageItem item;
            switch (JsonConverterHelper.ReadProperty<string>(reader, "type", JsonToken.String))
            {
                case "VisualizationStyle":
                    item = new VisualizationStyle { };
                    break;
                case "VisualizationExtensions":
                    item = new VisualizationExtensions { };
                    break;
                case "PlugIn":
                    item = new PlugIn { };
                    break;
                default:
                    throw new JsonSerializationException("Unknown package dependency");
            }

            // Any property after the tag makes the next token something other than EndObject, and
            // that is rejected.
            reader.Read();
            if (reader.TokenType != JsonToken.EndObject)
            {
                throw new JsonSerializationException("Expected object end");
            }

            return item;
        }
    }
}

/*
 * Reads and writes SemanticVersion as a JSON string: a null token reads as null, a string token
 * goes through the SemanticVersion constructor, and any other token is rejected.
 */
namespace Deployment.Repository.Versioning
{
    /// <summary>
    /// <see cref="Newtonsoft.Json.JsonConverter"/> for <see cref="SemanticVersion"/>.
    /// </summary>
    public class SemanticVersionConverter : Newtonsoft.Json.JsonConverter<SemanticVersion>
    {
        /// <inheritdoc/>
        public override SemanticVersion ReadJson(Newtonsoft.Json.JsonReader reader, System.Type objectType, SemanticVersion existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            // return null when value is null
            if (reader.TokenType == Newtonsoft.Json.JsonToken.Null)
                return null;

            // read and parse value, otherwise
            if (reader.TokenType != Newtonsoft.Json.JsonToken.String)
                throw new Newtonsoft.Json.JsonSerializationException("Unexpected token or value when parsing SemanticVersion.");

            try
            {
                return new SemanticVersion((string)reader.Value);
            }
            catch (System.Exception exception)
            {
                // Any parse failure, such as the ArgumentException for an invalid version, is
                // rethrown with the raw text in the message and the original exception kept as the
                // inner one.
                throw new Newtonsoft.Json.JsonSerializationException($"Error parsing SemanticVersion string: {reader.Value}", exception);
            }
        }

        /// <inheritdoc/>
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, SemanticVersion value, Newtonsoft.Json.JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // ToString() includes metadata and returns the version's original text, so a value is
            // written back as it was read.
            writer.WriteValue(value.ToString());
        }
    }
}

/*
 * Helpers for hand-written Newtonsoft.Json readers that step onto a named property, check its name
 * and read its typed value. Any mismatch throws JsonSerializationException.
 */
using System;
using Newtonsoft.Json;

namespace Deployment.Repository.Package.Metadata;

internal static class JsonConverterHelper
{
    public static void CheckPropertyName(JsonReader reader, string propName)
    {
        // GetValue throws first if the current token is not a string PropertyName. Names then
        // match case-insensitively under the invariant culture.
        if(!GetValue<string>(reader, JsonToken.PropertyName).Equals(propName, StringComparison.InvariantCultureIgnoreCase))
        {
            throw new JsonSerializationException($"Expected property with name '{propName}'");
        }
    }

    public static T GetValue<T>(JsonReader reader, JsonToken valueType)
    {
        // Token type and CLR value type must both match exactly. For example, Newtonsoft reads
        // JSON integers as Int64, so GetValue<int> on one throws.
        if(reader.TokenType == valueType && reader.ValueType == typeof(T))
        {
            return (T)reader.Value;
        }

        throw new JsonSerializationException($"Expected value with token type '{valueType}' and  value type '{nameof(T)}");
    }

    public static T ReadProperty<T>(JsonReader reader, string propName, JsonToken valueToken)
    {
        // Expects the reader to sit just before the property. It advances onto the name, checks
        // it, then advances onto the value, and the reader is left there.
        reader.Read();
        CheckPropertyName(reader, propName);
        reader.Read();
        return GetValue<T>(reader, valueToken);
    }
}

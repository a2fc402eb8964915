/*
 * Converts a VersionRange to and from a JSON string that itself holds a serialized object with
 * From and To text. Bounds are written with ToString and rebuilt through TVersion's string
 * constructor, found by reflection. A round trip therefore needs ToString output that this
 * constructor accepts. Every range read back carries the comparer given to this converter.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;

namespace Deployment.Repository.Versioning
{
    public class VersionRangeConverter<TVersion> : JsonConverter<VersionRange<TVersion>>
        where TVersion : class
    {
        private readonly IComparer<TVersion> _comparer;
        private readonly ConstructorInfo _constructor;

        public VersionRangeConverter(IComparer<TVersion> comparer)
        {
            _comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));

            // Retrieve the constructor of TVersion that takes a single string argument
            _constructor = typeof(TVersion).GetConstructor(new[] { typeof(string) });
            // GetConstructor with a type array finds only public instance constructors, so a
            // missing or non-public constructor fails here, when the converter is built, rather
            // than at the first read.
            if (_constructor == null)
                throw new InvalidOperationException("TVersion does not have a constructor with a single string parameter.");
        }

#pragma warning disable CS8764 // Nullability of return type doesn't match overridden member (possibly because of nullability attributes).
        public override VersionRange<TVersion>? ReadJson(JsonReader reader, Type objectType, VersionRange<TVersion>? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            TVersion? Construct(string? s)
            {
                // Null or empty bound text means an open bound, which is stored as null.
                if (string.IsNullOrEmpty(s))
                    return null;

                // Use reflection to create an instance of TVersion by passing the string to its constructor
                return (TVersion)_constructor.Invoke(new object?[] { s });
            }

            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType != JsonToken.String)
                throw new JsonSerializationException("Unexpected token or value when parsing VersionRange.");

            // Example: the string value {"From":"1.0","To":null} gives a range from
            // TVersion("1.0") with no upper bound.
            var schema = JsonConvert.DeserializeObject<RangeSchema>((string)reader.Value!);
            var min = Construct(schema!.From);
            var max = Construct(schema.To);
            return new VersionRange<TVersion>(min, max, _comparer);
        }
#pragma warning restore CS8764 // Nullability of return type doesn't match overridden member (possibly because of nullability attributes).

        public override void WriteJson(JsonWriter writer, VersionRange<TVersion>? value, JsonSerializer serializer)
        {
            var range = new RangeSchema
            {
                From = value!.From?.ToString(),
                To = value.To?.ToString()
            };
            // Default settings keep null properties, so an open bound is written as null, which
            // reading treats the same as empty.
            string json = JsonConvert.SerializeObject(range);
            writer.WriteValue(json);
        }

        private class RangeSchema
        {
#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.
            public string? From { get; set; }

            public string? To { get; set; }
#pragma warning restore CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.
        }
    }
}

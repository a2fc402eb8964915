/*
 * Maps cultures to strings and finds the best match for a culture by walking its parent chain,
 * then falling back to the invariant entry. The single-string constructor builds a table with only
 * an invariant entry. The nested Json.NET converter stores the table as its plain
 * culture-to-string dictionary.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Deployment.Repository.Metadata
{
    public class LocalizedStringTable
    {
        private readonly Dictionary<CultureInfo, string> _strings;

        public LocalizedStringTable(Dictionary<CultureInfo, string> strings)
        {
            _strings = strings ?? throw new ArgumentNullException(nameof(strings));
        }

        public LocalizedStringTable(string s)
        {
            _strings = new Dictionary<CultureInfo, string> { [CultureInfo.InvariantCulture] = s };
        }

        public string? Neutral => GetLocalized(CultureInfo.InvariantCulture);

        public string? Localized => GetLocalized(Thread.CurrentThread.CurrentUICulture);

        public IEnumerable<CultureInfo> GetDefinedLanguages() => _strings.Keys;

        /// <summary>
        /// Returns null when neither the culture, any of its ancestors, nor the invariant culture
        /// has an entry. Example: with entries for de and the invariant culture, de-AT misses and
        /// then hits on its parent de; fr-FR and fr both miss, so the invariant value is returned.
        /// </summary>
        public string? GetLocalized(CultureInfo language)
        {
            while (language != null && language != CultureInfo.InvariantCulture)
            {
                if (_strings.TryGetValue(language, out string? s))
                    return s;
                language = language.Parent;
            }

            _strings.TryGetValue(CultureInfo.InvariantCulture, out string? result);
            return result;
        }

        public class Converter : JsonConverter<LocalizedStringTable>
        {
            public override void WriteJson(JsonWriter writer, LocalizedStringTable value, JsonSerializer serializer)
            {
                serializer.Serialize(writer, value._strings);
            }

            public override LocalizedStringTable? ReadJson(JsonReader reader, Type objectType, LocalizedStringTable? existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                // A JSON null yields a null table rather than an empty one.
                var strings = serializer.Deserialize<Dictionary<CultureInfo, string>>(reader);
                if (strings == null)
                    return null;
                return new LocalizedStringTable(strings);
            }
        }
    }
}

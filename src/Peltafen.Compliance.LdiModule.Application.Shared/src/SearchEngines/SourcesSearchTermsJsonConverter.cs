using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// Reads the search terms stored with an evaluation. They were written with the reduced source
    /// writers (name, kind and caption of each source), so property names are matched without
    /// regard to case and numbers may come as text.
    /// </summary>
    public class SourcesSearchTermsJsonConverter : JsonConverter<SourcesSearchTerms>
    {
        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        public override SourcesSearchTerms Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            using (var document = JsonDocument.ParseValue(ref reader))
            {
                return document.RootElement.Deserialize<SourcesSearchTerms>(ReadOptions);
            }
        }

        public override void Write(Utf8JsonWriter writer, SourcesSearchTerms value, JsonSerializerOptions options)
        {
            var writeOptions = new JsonSerializerOptions(options);
            writeOptions.Converters.Remove(this);
            JsonSerializer.Serialize(writer, value, writeOptions);
        }
    }
}

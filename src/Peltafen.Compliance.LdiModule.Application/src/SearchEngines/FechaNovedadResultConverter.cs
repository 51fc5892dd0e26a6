/*
 * Reads a search response whose root "hits" object holds a "hits" array, and pulls one date into a
 * GetFechaNovedadResponse: the "fechanovedad" field from the "_source" of the first array element.
 * ReadJson walks that path. If any step is missing, FechaNovedad stays DateTime.MinValue, so
 * callers get an object rather than null. A token already typed as a date is cast directly, and
 * any other value is handed to TryParseDateTime as text. The converter only reads; CanWrite is
 * false.
 */
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;
using Peltafen.Compliance.LdiModule.Api;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    internal class FechaNovedadResultConverter : JsonConverter<GetFechaNovedadResponse>
    {
        public override bool CanRead => true;
        public override bool CanWrite => false;

        /// <summary>
        /// Turns day-first text into a DateTime, so "05/03/2021" becomes 5 March 2021. Null, blank
        /// or unparseable text yields DateTime.MinValue, the same value ReadJson uses for a missing
        /// field.
        /// </summary>
        private static DateTime TryParseDateTime(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                DateTimeFormatInfo provider = new DateTimeFormatInfo()
                {
                    LongDatePattern = "dd/MM/yyyy",
                    ShortDatePattern = "dd/MM/yyyy",
                    FullDateTimePattern = "dd/MM/yyyy"
                };
                if (DateTime.TryParse(value, provider: provider, styles: DateTimeStyles.None, result: out DateTime parsedValue))
                {
                    return parsedValue;
                }
            }
            return DateTime.MinValue;
        }

        public override GetFechaNovedadResponse ReadJson(JsonReader reader, Type objectType, GetFechaNovedadResponse existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var result = new GetFechaNovedadResponse
            {
                FechaNovedad = DateTime.MinValue
            };

            JObject root = JObject.Load(reader);
            if (root.TryGetValue("hits", out JToken hits_token))
            {
                JToken jtoken_hits = hits_token.SelectToken("hits");
                if (jtoken_hits is not null && jtoken_hits.Type == JTokenType.Array)
                {
                    // Only the first hit is read; an empty array leaves the MinValue default.
                    JToken jtoken_hit = jtoken_hits.AsJEnumerable().FirstOrDefault();
                    if (jtoken_hit is not null)
                    {
                        JObject hit = jtoken_hit.ToObject<JObject>();
                        if (hit.TryGetValue("_source", out JToken jhit_source) && jhit_source.ToObject<JObject>().TryGetValue("fechanovedad", out JToken jfecha))
                        {
                            result.FechaNovedad = jfecha.Type == JTokenType.Date ? (DateTime)jfecha : TryParseDateTime((string)jfecha);
                        }
                    }
                }
            }

            return result;
        }

        public override void WriteJson(JsonWriter writer, GetFechaNovedadResponse value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}

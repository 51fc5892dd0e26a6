/*
 * Converts a search response into a list of MoreInformationHistoryDto, one per element of the
 * "hits" array under the root "hits" object. For each element, ConvertToMoreInformationHistoryDto
 * reads the "_source" object into a new Data object holding source id, fuente, cargo and an
 * optional novelty date. Unlike the Igj converters, no field is required: any element with a
 * "_source" produces an entry, even if every field is empty.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Peltafen.Compliance;
using Peltafen.Compliance.LdiModule.Search;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    internal class MoreInformationHistoryListConverter : JsonConverter<List<MoreInformationHistoryDto>>
    {
        public override bool CanRead => true;
        public override bool CanWrite => false;

        /// <summary>
        /// Returns null only when "_source" is missing. Otherwise the result always has Data set,
        /// with each absent or blank text field left null.
        /// </summary>
        private static MoreInformationHistoryDto ConvertToMoreInformationHistoryDto(JObject hit)
        {
            MoreInformationHistoryDto result = new MoreInformationHistoryDto();

            if (hit.TryGetValue("_source", out JToken jtoken_source))
            {
                JObject source = jtoken_source.ToObject<JObject>();
                result.Data = new MoreInformationHistoryDataDto();

                if (source.TryGetValue("sdn_id", out var jtoken_sdn_id))
                {
                    result.Data.SdnId = ConvertToString(jtoken_sdn_id);
                }

                if (source.TryGetValue("fuente", out var jtoken_fuente))
                {
                    result.Data.Fuente = ConvertToString(jtoken_fuente);
                }

                if (source.TryGetValue("cargo_funcion", out var jtoken_cargo_funcion))
                {
                    // The source key "cargo_funcion" feeds the Cargo property.
                    result.Data.Cargo = ConvertToString(jtoken_cargo_funcion);
                }

                // "07/11/2019" becomes 7 November 2019, while "7/11/2019" fails the exact pattern.
                if (source.TryGetValue("fechanovedad", out var jtoken_fechanovedad))
                {
                    // Needs exactly "dd/MM/yyyy"; any other form, including an empty string or a
                    // JSON null, leaves the field at its default.
                    if (DateTime.TryParseExact(jtoken_fechanovedad.ToString(), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fechaNovedad))
                    {
                        result.Data.FechaNovedad = fechaNovedad;
                    }
                }

                return result;
            }
            return null;
        }

        private static string ConvertToString(JToken token)
        {
            string value = token.ToObject<string>();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
            return null;
        }

        public override List<MoreInformationHistoryDto> ReadJson(JsonReader reader, Type objectType, List<MoreInformationHistoryDto> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // The returned list is never null; 30 is only its starting capacity.
            List<MoreInformationHistoryDto> searchResults = new List<MoreInformationHistoryDto>(30);
            JObject root = JObject.Load(reader);
            if (root.TryGetValue("hits", out JToken hits_token))
            {
                JToken jtoken_hits = hits_token.SelectToken("hits");
                if (jtoken_hits is not null && jtoken_hits.Type == JTokenType.Array)
                {
                    foreach (JToken hitJtoken in jtoken_hits.AsEnumerable())
                    {
                        // Hits whose conversion returns null are skipped; the rest keep their
                        // array order.
                        var result = ConvertToMoreInformationHistoryDto(hitJtoken.ToObject<JObject>());
                        if (result is not null)
                        {
                            searchResults.Add(result);
                        }
                    }
                }
            }
            return searchResults;
        }

        public override void WriteJson(JsonWriter writer, List<MoreInformationHistoryDto> value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}

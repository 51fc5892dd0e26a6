/*
 * Maps each element of the "hits" array under the root "hits" object to an IgjSociedad, producing
 * the list ReadJson returns. ConvertToIgjSociedad reads the element's "_source" object and
 * requires a numero_correlativo that passes IsPresent. It then copies up to seven optional text
 * fields, each through ConvertToString. Elements that fail the requirement are left out, so the
 * list can be shorter than the array but stays in array order. Only reading is supported:
 * WriteJson throws and CanWrite is false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Peltafen.Compliance;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    internal class IgjSociedadListConverter : JsonConverter<List<IgjSociedad>>
    {
        public override bool CanRead => true;
        public override bool CanWrite => false;

        /// <summary>
        /// A null return tells ReadJson to drop the hit. That happens when "_source" is missing or
        /// the correlative is absent or blank, because ConvertToString turns blank text into null
        /// before the IsPresent check.
        /// </summary>
        private static IgjSociedad ConvertToIgjSociedad(JObject hit)
        {
            string numero_correlativo = null;
            if (hit.TryGetValue("_source", out JToken jtoken_source))
            {
                JObject source = jtoken_source.ToObject<JObject>();
                if (source.TryGetValue("numero_correlativo", out var jtoken_numero_correlativo))
                {
                    numero_correlativo = ConvertToString(jtoken_numero_correlativo);
                }

                if (numero_correlativo.IsPresent())
                {
                    var sociedad = new IgjSociedad
                    {
                        NumeroCorrelativo = numero_correlativo
                    };

                    // Each optional field is set only when its key exists. A key holding an empty
                    // or whitespace string still leaves the property null.
                    if (source.TryGetValue("sdn_id", out var jtoken_sdn_id))
                    {
                        sociedad.SdnId = ConvertToString(jtoken_sdn_id);
                    }

                    if (source.TryGetValue("nombre", out var jtoken_nombre))
                    {
                        sociedad.Nombre = ConvertToString(jtoken_nombre);
                    }

                    if (source.TryGetValue("idtributaria", out var jtoken_idtributaria))
                    {
                        sociedad.IdTributaria = ConvertToString(jtoken_idtributaria);
                    }

                    if (source.TryGetValue("descripcion_pais", out var jtoken_descripcion_pais))
                    {
                        sociedad.DescripcionPais = ConvertToString(jtoken_descripcion_pais);
                    }

                    if (source.TryGetValue("descripcion_tipo_societario", out var jtoken_descripcion_tipo_societario))
                    {
                        sociedad.DescripcionTipoSocietario = ConvertToString(jtoken_descripcion_tipo_societario);
                    }

                    if (source.TryGetValue("url", out var jtoken_url))
                    {
                        sociedad.Url = ConvertToString(jtoken_url);
                    }

                    if (source.TryGetValue("fuente", out var jtoken_fuente))
                    {
                        sociedad.fuente = ConvertToString(jtoken_fuente);
                    }

                    return sociedad;
                }
            }
            return null;
        }

        /// <summary>
        /// Reduces a token to non-blank text or null: "  " and a JSON null both give null, while
        /// "ABC" is returned unchanged.
        /// </summary>
        private static string ConvertToString(JToken token)
        {
            string value = token.ToObject<string>();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
            return null;
        }

        public override List<IgjSociedad> ReadJson(JsonReader reader, Type objectType, List<IgjSociedad> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Always returns a list, which is empty when "hits" or its inner array is missing or
            // the inner value is not an array. 30 is just the initial capacity.
            List<IgjSociedad> searchResults = new List<IgjSociedad>(30);
            JObject root = JObject.Load(reader);
            if (root.TryGetValue("hits", out JToken hits_token))
            {
                JToken jtoken_hits = hits_token.SelectToken("hits");
                if (jtoken_hits is not null && jtoken_hits.Type == JTokenType.Array)
                {
                    foreach (JToken hitJtoken in jtoken_hits.AsEnumerable())
                    {
                        var result = ConvertToIgjSociedad(hitJtoken.ToObject<JObject>());
                        if (result is not null)
                        {
                            searchResults.Add(result);
                        }
                    }
                }
            }
            return searchResults;
        }

        public override void WriteJson(JsonWriter writer, List<IgjSociedad> value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}

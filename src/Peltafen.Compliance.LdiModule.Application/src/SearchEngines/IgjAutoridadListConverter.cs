/*
 * Converts a search response into a list of IgjAutoridad records, one per element of the "hits"
 * array nested under the root "hits" object. ReadJson walks to that array and hands each element
 * to ConvertToIdAutoridad, which reads fields from the element's "_source" object through
 * ConvertToString. A record is produced only when numero_correlativo passes the IsPresent check.
 * The other six fields are optional and stay null when absent or blank. Elements without a usable
 * correlative are dropped, and the result keeps the array's order.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    internal class IgjAutoridadListConverter : JsonConverter<List<IgjAutoridad>>
    {
        public override bool CanRead => true;
        public override bool CanWrite => false;

        /// <summary>
        /// Returns null, which tells ReadJson to skip this hit, when "_source" is missing or its
        /// numero_correlativo is absent, blank or fails IsPresent. Otherwise it copies each present
        /// field, so a missing key and a whitespace value both end up null on the record.
        /// </summary>
        private static IgjAutoridad ConvertToIdAutoridad(JObject hit)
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
                    var ia = new IgjAutoridad
                    {
                        NumeroCorrelativo = numero_correlativo
                    };

                    if (source.TryGetValue("tipo_documento", out var jtoken_tipo_documento))
                    {
                        ia.TipoDocumento = ConvertToString(jtoken_tipo_documento);
                    }

                    if (source.TryGetValue("descripcion_tipo_documento", out var jtoken_descripcion_tipo_documento))
                    {
                        ia.DescripcionTipoDocumento = ConvertToString(jtoken_descripcion_tipo_documento);
                    }

                    if (source.TryGetValue("numero_documento", out var jtoken_numero_documento))
                    {
                        ia.NumeroDocumento = ConvertToString(jtoken_numero_documento);
                    }

                    if (source.TryGetValue("apellido_nombre", out var jtoken_apellido_nombre))
                    {
                        ia.ApellidoNombre = ConvertToString(jtoken_apellido_nombre);
                    }

                    if (source.TryGetValue("tipo_administrador", out var jtoken_tipo_administrador))
                    {
                        ia.TipoAdministrador = ConvertToString(jtoken_tipo_administrador);
                    }

                    if (source.TryGetValue("descripcion_tipo_administrador", out var jtoken_descripcion_tipo_administrador))
                    {
                        ia.DescripcionTipoAdministrador = ConvertToString(jtoken_descripcion_tipo_administrador);
                    }

                    return ia;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the token as a string and folds null, empty and whitespace-only values into null.
        /// A numeric token comes back as its text, so 1234 becomes "1234".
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

        public override List<IgjAutoridad> ReadJson(JsonReader reader, Type objectType, List<IgjAutoridad> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // 30 is only the starting capacity and the list grows past it. The list is returned
            // empty, never null, when the response has no hits array.
            List<IgjAutoridad> searchResults = new List<IgjAutoridad>(30);
            JObject root = JObject.Load(reader);
            if (root.TryGetValue("hits", out JToken hits_token))
            {
                JToken jtoken_hits = hits_token.SelectToken("hits");
                if (jtoken_hits is not null && jtoken_hits.Type == JTokenType.Array)
                {
                    foreach (JToken hitJtoken in jtoken_hits.AsEnumerable())
                    {
                        var result = ConvertToIdAutoridad(hitJtoken.ToObject<JObject>());
                        if (result is not null)
                        {
                            searchResults.Add(result);
                        }
                    }
                }
            }
            return searchResults;
        }

        public override void WriteJson(JsonWriter writer, List<IgjAutoridad> value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}

/*
 * Json.NET converter that reads a search response into TResult, turning each entry of the inner
 * "hits" array into a typed Hit tied to one of the sources listed in the search terms.
 * ConvertToHit reads the entry's "_source" fields through ConvertToString, ConvertToInt and
 * TryParseDateTime. It drops entries whose source is missing or unknown, and normalizes the score
 * so an exact document or tax-id match gets 100 while other scores are capped at 100. ReadJson
 * collects the kept hits and fills the count, the score-sorted array, min and max scores and a
 * document-match flag. Writing is not supported.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// Implementa un conversor que transforma el resultado JSON de una búsqueda
    /// de listas de control en un objeto tipado con resultados parseados.
    /// </summary>
    /// <typeparam name="TResult">Tipo del resultado a generar.</typeparam>
    internal class SourcesSearchResultConverter<TResult> : JsonConverter<TResult>, ISourcesSearchResultConverter
        where TResult : ISourcesSearchResult, new()
    {
        /// <summary>
        /// Supplies both the allowed sources used by FindSource and the document and tax-id values
        /// used for exact-match detection; null is rejected at construction.
        /// </summary>
        private readonly SourcesSearchTerms _terms;

        public SourcesSearchResultConverter(SourcesSearchTerms terms)
        {
            _terms = terms ?? throw new ArgumentNullException(nameof(terms));
        }

        public override bool CanRead => true;

        /// <summary>
        /// With CanWrite false the serializer uses this converter only for reading.
        /// </summary>
        public override bool CanWrite => false;

        /// <summary>
        /// Convierte el resultado de búsqueda JSON en un hit tipado.
        /// </summary>
        protected virtual Hit ConvertToHit(JObject hit)
        {
            JToken token;
            JObject source;
            Hit value;
            HostSourceDto hostSource;
            string sourceName = null;

            // All entity fields come from "_source"; an entry without it yields null and is
            // skipped by ReadJson.
            if (hit.TryGetValue("_source", out token))
            {
                source = token.ToObject<JObject>();

                if (source.TryGetValue("fuente", out token))
                {
                    // Blank values and the text "NULL" come back as null here, so they are treated
                    // like a missing source.
                    sourceName = ConvertToString(token);
                }

                if (!sourceName.IsPresent())
                {
                    // Skip this hit: since it doesn't have any specified source
                    // we coudn't show it in the source filtered list.
                    return null;
                }

                // Matched by exact, case-sensitive name against the tenant's known sources.
                hostSource = FindSource(sourceName);

                if (hostSource == null)
                {
                    // Skip this hit: we don't know how to manage a source that is not
                    // defined among the known source in current tenant.
                    return null;
                }

                value = new Hit()
                {
                    Fuente = hostSource
                };

                if (source.TryGetValue("id", out token))
                {
                    value.Id = ConvertToString(token);
                }

                if (source.TryGetValue("nombre", out token))
                {
                    value.Nombre = ConvertToString(token);
                }

                if (source.TryGetValue("iddocumento", out token))
                {
                    value.Documento = ConvertToString(token);
                }

                if (source.TryGetValue("idtributaria", out token))
                {
                    value.IdTributaria = ConvertToString(token);
                }

                // Requires exact ordinal equality; a search for document "123" matches only a hit
                // whose iddocumento is exactly "123", so any extra spaces or separators break the
                // match.
                value.IsDocumentMatch = (_terms.Document.IsPresent() && _terms.Document.Equals(value.Documento)) ||
                    (_terms.IdTributaria.IsPresent() && _terms.IdTributaria.Equals(value.IdTributaria));

                if (hit.TryGetValue("_score", out token))
                {
                    // Fractional scores are rounded, for example 87.6 becomes 88; an unparsable
                    // score becomes -1, and a missing one leaves the Hit's default.
                    value.Score = ConvertToInt(token);
                }

                if (value.IsDocumentMatch)
                {
                    // If matched an index value, overwrite score to 100.
                    value.Score = 100;
                }
                else if (value.Score > 100)
                {
                    // Yet, with a substring match, the score cannot exceed 100.
                    value.Score = 100;
                }

                if (source.TryGetValue("fechanovedad", out token))
                {
                    // Parsed with a day-first pattern; a value that cannot be parsed leaves the
                    // date null rather than failing the whole hit.
                    value.FechaNovedad = TryParseDateTime((string)token);
                }

                if (source.TryGetValue("sdn_id", out token))
                {
                    value.SdnId = ConvertToString(token);
                }

                if (source.TryGetValue("cargo_funcion", out token))
                {
                    value.Cargo = ConvertToString(token);
                }

                if (source.TryGetValue("domicilio", out token))
                {
                    value.Domicilio = ConvertToString(token);
                }

                if (source.TryGetValue("institucion", out token))
                {
                    value.Institucion = ConvertToString(token);
                }

                if (source.TryGetValue("descripcion_pais", out token))
                {
                    value.Pais = ConvertToString(token);
                }

                if (source.TryGetValue("relacion", out token))
                {
                    value.Relacion = ConvertToString(token);
                }

                if (source.TryGetValue("residencia", out token))
                {
                    value.Residencia = ConvertToString(token);
                }

                if (source.TryGetValue("url", out token))
                {
                    value.Url = ConvertToString(token);
                }

                if (source.TryGetValue("url_new", out token))
                {
                    value.UrlOrigen = ConvertToString(token);
                }

                if (source.TryGetValue("observaciones", out token))
                {
                    value.Observaciones = ConvertToString(token);
                }

                if (source.TryGetValue("id_grupo", out token))
                {
                    value.IdGrupo = ConvertToString(token);
                }

                return value;
            }

            return null;
        }

        /// <summary>
        /// Floats are rounded with Math.Round's default midpoint-to-even rule (2.5 gives 2),
        /// integers are read directly, numeric strings are parsed, and anything else returns -1.
        /// </summary>
        protected static int ConvertToInt(JToken token)
        {
            if (token.Type == JTokenType.Float)
            {
                return Convert.ToInt32(Math.Round(token.ToObject<double>(), 0));
            }

            if (token.Type == JTokenType.Integer)
            {
                return token.ToObject<int>();
            }

            var rawValue = token.ToObject<string>();

            if (rawValue.IsPresent() && int.TryParse(rawValue, out int intVal))
            {
                return intVal;
            }

            return -1;
        }

        /// <summary>
        /// Normalizes blank text and any casing of "NULL" to null so later checks see a single
        /// empty state.
        /// </summary>
        protected static string ConvertToString(JToken token)
        {
            var rawValue = token.ToObject<string>();

            if (string.IsNullOrWhiteSpace(rawValue))
            {
                // Convert empty or whitespace values to null.
                return null;
            }

            if ("NULL".Equals(rawValue, StringComparison.OrdinalIgnoreCase))
            {
                // Convert string values "NULL" (upper, lower or mixed case) to null.
                return null;
            }

            return rawValue;
        }

        /// <summary>
        /// Returns the first source with that exact name, or null when none matches.
        /// </summary>
        protected HostSourceDto FindSource(string name)
        {
            return _terms.Sources.FirstOrDefault(x => x.Name == name);
        }

        /// <summary>
        /// The custom format info sets dd/MM/yyyy as the date pattern so ambiguous dates are read
        /// day first; blank or unparsable input returns null.
        /// </summary>
        protected static DateTime? TryParseDateTime(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                var formatInfo = new DateTimeFormatInfo()
                {
                    LongDatePattern = "dd/MM/yyyy",
                    ShortDatePattern = "dd/MM/yyyy",
                    FullDateTimePattern = "dd/MM/yyyy"
                };

                if (DateTime.TryParse(value, formatInfo, DateTimeStyles.None, out DateTime dt))
                {
                    return dt;
                }
            }

            return null;
        }

        public override TResult ReadJson(JsonReader reader, Type objectType, TResult existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            JToken token;
            Hit hit;
            // A fresh result is built on each call; any existing value passed in is ignored.
            var value = new TResult();
            var hits = new List<Hit>(1024);

            var json = JObject.Load(reader);

            // Expects an outer "hits" object holding an inner "hits" array; any other shape
            // returns an empty result with default counts.
            if (json.TryGetValue("hits", out token))
            {
                token = token.SelectToken("hits");

                if (token != null && token.Type == JTokenType.Array)
                {
                    foreach (var rawHit in token.AsEnumerable())
                    {
                        hit = ConvertToHit(rawHit.ToObject<JObject>());

                        if (hit != null)
                        {
                            hits.Add(hit);
                        }
                    }

                    // Counts only the hits kept after filtering, not the raw entries in the
                    // response.
                    value.MatchCount = hits.Count;

                    // Guarded because Max and Min throw on an empty sequence; with no hits these
                    // properties keep their defaults.
                    if (hits.Count > 0)
                    {
                        // OrderByDescending is stable, so hits with equal scores keep their order
                        // from the response.
                        value.Hits = hits.OrderByDescending(x => x.Score).ToArray();
                        value.MaxScore = hits.Max(x => x.Score);
                        value.MinScore = hits.Min(x => x.Score);
                        value.HasDocumentHits = hits.Any(x => x.IsDocumentMatch);
                    }
                }
            }

            return value;
        }

        public override void WriteJson(JsonWriter writer, TResult value, JsonSerializer serializer)
        {
            // Serialization back to JSON is not supported, consistent with CanWrite being false.
            throw new NotSupportedException();
        }
    }
}

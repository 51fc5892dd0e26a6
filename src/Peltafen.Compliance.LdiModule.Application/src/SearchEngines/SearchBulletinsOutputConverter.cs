/*
 * Read-only Newtonsoft converter that turns a search reply into a SearchBulletinsOutput. The reply
 * holds a "response" object with numFound, start and docs, plus a "highlighting" map keyed by
 * document id. The terms and country list given to the constructor are attached to every result it
 * builds. ReadJson walks the docs and hands each one, together with the highlighting map, to
 * CreateBulletin. CreateBulletin copies optional fields, builds a download URL, resolves the
 * country and picks a highlight snippet. Missing or wrongly typed fields leave defaults instead of
 * throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Search = Peltafen.Compliance.LdiModule.Search;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    class SearchBulletinsOutputConverter : JsonConverter<Search.SearchBulletinsOutput>
    {
        /// <summary>
        /// Copied into every output's Terms unchanged.
        /// </summary>
        private readonly BulletinsSearchTerms _terms;
        /// <summary>
        /// Lookup table for the "pais" code of each document.
        /// </summary>
        private readonly List<HostBulletinsCountryDto> _countries;

        public SearchBulletinsOutputConverter(
            BulletinsSearchTerms terms, List<HostBulletinsCountryDto> countries)
        {
            _terms = terms ?? throw new ArgumentNullException(nameof(terms));
            _countries = countries ?? throw new ArgumentNullException(nameof(countries));
        }

        public override bool CanRead => true;
        public override bool CanWrite => false;

        /// <summary>
        /// Each field is set only when its key exists, so a doc with only an id yields a bulletin
        /// whose other properties stay at their defaults.
        /// </summary>
        private Search.OnLineEvaluationInputBulletin CreateBulletin(JObject doc, JObject hl)
        {
            var be = new Search.OnLineEvaluationInputBulletin();
            JToken jt;

            if (doc.TryGetValue("id", out jt))
            {
                be.Id = jt.ToObject<string>();
            }

            // A URL is built only when both path and name are present as arrays, and only the
            // first element of each is used.
            if (doc.TryGetValue("attr_filepath", out JToken jtFilepath)
                && doc.TryGetValue("attr_filename", out JToken jtFilename)
                && jtFilepath.Type == JTokenType.Array
                && jtFilename.Type == JTokenType.Array)
            {
                var filepath = jtFilepath.ToObject<string[]>()?[0];
                var filename = jtFilename.ToObject<string[]>()?[0];

                if (filepath != null && filename != null)
                {
                    // The storage prefix is removed and trailing spaces and slashes are trimmed.
                    // For example, "/home/BOLETINES/2021/EC/ " becomes "2021/EC", and the URL ends
                    // in "2021/EC/" plus the file name.
                    filepath = filepath.Replace("/home/BOLETINES/", string.Empty).TrimEnd(' ', '/');
                    be.Url = "http://bulletins.example:81/" + filepath + "/" + filename;
                }
            }

            if (doc.TryGetValue("content_type", out jt))
            {
                be.ContentType = jt.ToObject<string>();
            }

            if (doc.TryGetValue("pais", out jt))
            {
                var country = jt.ToObject<string>();
                // Matched by Code. If several entries share a code the first wins, and an unknown
                // code leaves Country null.
                be.Country = _countries.FirstOrDefault(x => x.Code == country);
            }

            if (doc.TryGetValue("provincia", out jt))
            {
                be.Region = jt.ToObject<string>();
            }

            // Only an integer token sets Year, so a string such as "2021" is ignored and Year
            // keeps its default.
            if (doc.TryGetValue("anio", out jt) && jt.Type == JTokenType.Integer)
            {
                be.Year = jt.ToObject<int>();
            }

            // Runs last because the highlight lookup is keyed by be.Id, which is set at the top.
            be.Highlighting = GetContentHighlight(hl, be.Id);

            return be;
        }

        private static string GetContentHighlight(JObject hl, string id)
        {
            // Returns null when there is no highlighting map, the id is blank, or the map has no
            // entry for this id.
            if (hl != null && !string.IsNullOrWhiteSpace(id) && hl.TryGetValue(id, out JToken jt))
            {
                JToken jtContent = jt.SelectToken("content");

                if (jtContent != null && jtContent.Type == JTokenType.Array)
                {
                    // An empty "content" array yields null here.
                    var text = jtContent.ToObject<string[]>()?.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // Line breaks become spaces so the snippet stays on one line; "a\r\nb"
                        // becomes "a  b" with two spaces.
                        return new StringBuilder(text).Replace('\n', ' ').Replace('\r', ' ').ToString();
                    }

                    // A whitespace-only snippet is returned unchanged rather than as null.
                    return text;
                }
            }

            return null;
        }

        public override Search.SearchBulletinsOutput ReadJson(JsonReader reader, Type objectType, Search.SearchBulletinsOutput existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // These defaults mean a reply without "response" or "docs" still yields a usable
            // output with zero counts and an empty array.
            var sp = new Search.SearchBulletinsOutput
            {
                Terms = _terms,
                Count = 0,
                Matches = 0,
                Start = 0,
                Bulletins = Array.Empty<Search.OnLineEvaluationInputBulletin>()
            };

            var jv = JObject.Load(reader);

            if (jv.TryGetValue("response", out JToken jtResponse))
            {
                jv.TryGetValue("highlighting", out JToken jtHighlighting);

                JToken jt = jtResponse.SelectToken("numFound");
                if (jt != null && jt.Type == JTokenType.Integer)
                {
                    // Matches is the server's total hit count and can exceed Count, which counts
                    // only the docs in this reply.
                    sp.Matches = jt.ToObject<int>();
                }

                jt = jtResponse.SelectToken("start");
                if (jt != null && jt.Type == JTokenType.Integer)
                {
                    sp.Start = jt.ToObject<int>();
                }

                JToken jtDocs = jtResponse.SelectToken("docs");
                if (jtDocs != null && jtDocs.Type == JTokenType.Array)
                {
                    var bulletins = new List<Search.OnLineEvaluationInputBulletin>(24);
                    foreach (var i in jtDocs.AsJEnumerable())
                    {
                        // The highlighting token is converted again for each doc, and is null when
                        // the reply has none.
                        bulletins.Add(CreateBulletin(i.ToObject<JObject>(), jtHighlighting?.ToObject<JObject>()));
                    }

                    // Count always equals the length of Bulletins.
                    sp.Count = bulletins.Count;
                    sp.Bulletins = bulletins.ToArray();
                }
            }

            return sp;
        }

        public override void WriteJson(JsonWriter writer, Search.SearchBulletinsOutput value, JsonSerializer serializer)
        {
            // The serializer never calls this because CanWrite is false.
            throw new NotImplementedException("Unnecesary because CanWrite is false.");
        }
    }
}

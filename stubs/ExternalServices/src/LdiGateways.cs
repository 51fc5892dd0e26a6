// Stand-in for the Ldi search gateways (the ExternalServiceEndpoint settings of the Ldi module):
// información fiscal, more information, the bulletins index (a Solr "select") and the Colombia,
// Ecuador and Argentina packs. Point each setting at 127.0.0.1:
//   Ldi.IF.Endpoint        http://127.0.0.1:9200/gw/ldi/informacion-fiscal      (GET ?nro=)
//   Ldi.MI.Endpoint        http://127.0.0.1:9200/gw/ldi/more-information        (POST form codigo, fuente)
//   Ldi.BO.Endpoint        http://127.0.0.1:9200/gw/ldi/bulletins               (GET /select?q=...)
//   Ldi.PC1..PC14.Endpoint http://127.0.0.1:9200/gw/ldi/packs/<name>            (GET ?identificacion=...)
//     PC1 muisca, PC2 rf, PC3 rues, PC4 aj, PC5 ccr, PC6 bdme, PC7 ruaf, PC8 rucom, PC9 def,
//     PC10 projud, PC11 antpen, PC12 gafi, PC13 so (identificación at the end of the path), PC14 dc
//   Ldi.Packs.Ecuador.BaseUri http://127.0.0.1:9200/gw/ldi/ecuador             (GET /antecedentes, /procesos_judiciales)
// Records live in the data file under "ldi": { "<service>": [ {...}, ... ] } with the service
// names above ("packs/rues", "ecuador/antecedentes", "bulletins", ...). A record answers a request
// when every request parameter that names one of the record's fields holds the same text (case
// and accents ignored) and at least one did; the record itself is the answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ExternalServices
{
    public static class LdiGateways
    {
        // Services that answer one object (404 when no record matches); the others answer a list.
        private static readonly HashSet<string> SingleRecordServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "informacion-fiscal", "more-information", "packs/muisca", "packs/aj", "packs/ccr", "packs/bdme",
            "packs/rucom", "packs/def", "packs/antpen"
        };

        private static readonly HashSet<string> ListServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "packs/rf", "packs/rues", "packs/ruaf", "packs/projud", "packs/gafi", "packs/so", "packs/dc",
            "ecuador/antecedentes", "ecuador/procesos_judiciales"
        };

        // Form fields that carry the caller's credentials, not search terms.
        private static readonly HashSet<string> CredentialFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "usuario", "clave" };

        public static void Map(WebApplication app, RecordStore records)
        {
            app.MapGet("/gw/ldi/bulletins/select", (HttpRequest request) => SearchBulletins(request, records));
            app.MapMethods("/gw/ldi/{**path}", new[] { "GET", "POST" }, (HttpRequest request, string path) => AnswerAsync(request, path, records));
        }

        private static async Task<IResult> AnswerAsync(HttpRequest request, string path, RecordStore records)
        {
            var segments = (path ?? string.Empty).Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            var terms = new List<KeyValuePair<string, string>>();
            string service = null;

            for (var n = Math.Min(2, segments.Length); n >= 1 && service == null; n--)
            {
                var candidate = string.Join("/", segments.Take(n));
                if (SingleRecordServices.Contains(candidate) || ListServices.Contains(candidate))
                {
                    service = candidate;
                    // A value after the service's path is the identification (the SO pack).
                    if (segments.Length > n)
                    {
                        terms.Add(new KeyValuePair<string, string>("identificacion", Uri.UnescapeDataString(string.Join("/", segments.Skip(n)))));
                    }
                }
            }

            if (service == null)
            {
                return Results.NotFound(new { message = $"Unknown service '{path}'." });
            }

            terms.AddRange(request.Query.Select(q => new KeyValuePair<string, string>(q.Key, q.Value.ToString())));
            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync();
                terms.AddRange(form.Where(f => !CredentialFields.Contains(f.Key)).Select(f => new KeyValuePair<string, string>(f.Key, f.Value.ToString())));
            }

            var found = Find(records.Section("ldi")?[service] as JsonArray, terms);

            if (SingleRecordServices.Contains(service))
            {
                return found.Count == 0
                    ? Results.NotFound(new { message = "No record matches the request." })
                    : Results.Text(found[0].ToJsonString(), "application/json", Encoding.UTF8);
            }

            return Results.Text(new JsonArray(found.Select(x => x.DeepClone()).ToArray()).ToJsonString(), "application/json", Encoding.UTF8);
        }

        private static List<JsonObject> Find(JsonArray rows, List<KeyValuePair<string, string>> terms)
        {
            var result = new List<JsonObject>();
            var asked = terms.Where(t => !string.IsNullOrWhiteSpace(t.Value)).ToList();

            foreach (var row in (rows ?? new JsonArray()).OfType<JsonObject>())
            {
                var named = 0;
                var same = true;
                foreach (var term in asked)
                {
                    var field = row.FirstOrDefault(p => string.Equals(p.Key, term.Key, StringComparison.OrdinalIgnoreCase));
                    if (field.Key == null)
                    {
                        continue;
                    }

                    named++;
                    same &= TextMatching.SameText(field.Value?.ToString(), term.Value);
                }

                if (same && (named > 0 || asked.Count == 0))
                {
                    result.Add(row);
                }
            }

            return result;
        }

        /// <summary>
        /// The bulletins index: a Solr select whose q the Ldi module writes as
        /// +("name" OR "document"~n) +"term" AND pais:"x" AND provincia:"y" AND anio:"2020".
        /// Quoted phrases without a field are looked for in the bulletin's "content"; fielded ones
        /// must equal the bulletin's field. Each bulletin found comes back, attr_* fields as lists,
        /// with the first phrase found highlighted.
        /// </summary>
        private static IResult SearchBulletins(HttpRequest request, RecordStore records)
        {
            var q = request.Query["q"].ToString();
            var rows = int.TryParse(request.Query["rows"], out var r) && r > 0 ? r : 10;
            var start = int.TryParse(request.Query["start"], out var s) && s > 0 ? s : 0;
            var clauses = ParseQuery(q);

            var found = new List<(JsonObject doc, string phrase)>();
            foreach (var doc in ((records.Section("ldi")?["bulletins"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>())
            {
                string highlight = null;
                var ok = true;
                foreach (var clause in clauses)
                {
                    if (clause.Field != null)
                    {
                        ok &= TextMatching.SameText(doc[clause.Field]?.ToString(), clause.Phrases[0]);
                        continue;
                    }

                    var content = doc["content"]?.ToString();
                    var hit = clause.Phrases.FirstOrDefault(p => TextMatching.ContainsPhrase(content, p)
                        || (clause.Slop > 0 && TextMatching.Words(p).All(w => TextMatching.Words(content).Contains(w))));
                    ok &= hit != null;
                    highlight ??= hit;
                }

                if (ok && clauses.Count > 0)
                {
                    found.Add((doc, highlight));
                }
            }

            var docs = new JsonArray();
            var highlighting = new JsonObject();
            foreach (var (doc, phrase) in found.Skip(start).Take(rows))
            {
                var copy = (JsonObject)doc.DeepClone();
                copy.Remove("content");
                // The attr_* fields (a file's metadata, as Solr's extracting handler stores it) are
                // multi-valued: a select answers them as lists, whichever way the record holds them.
                foreach (var attr in copy.Where(p => p.Key.StartsWith("attr_", StringComparison.Ordinal) && p.Value is not JsonArray).Select(p => p.Key).ToList())
                {
                    copy[attr] = new JsonArray(copy[attr]?.DeepClone());
                }

                docs.Add(copy);
                var id = doc["id"]?.ToString();
                if (id != null && phrase != null)
                {
                    highlighting[id] = new JsonObject { ["content"] = new JsonArray(Highlight(doc["content"]?.ToString(), phrase)) };
                }
            }

            var answer = new JsonObject
            {
                ["responseHeader"] = new JsonObject { ["status"] = 0, ["QTime"] = 1 },
                ["response"] = new JsonObject { ["numFound"] = found.Count, ["start"] = start, ["docs"] = docs },
                ["highlighting"] = highlighting
            };

            return Results.Text(answer.ToJsonString(), "application/json", Encoding.UTF8);
        }

        private static string Highlight(string content, string phrase)
        {
            var words = TextMatching.Words(phrase);
            var parts = (content ?? string.Empty).Split(' ');
            return string.Join(" ", parts.Select(p => words.Contains(string.Join("", TextMatching.Words(p))) ? "<em>" + p + "</em>" : p));
        }

        private sealed class Clause
        {
            public string Field;
            public List<string> Phrases = new List<string>();
            public int Slop;
        }

        /// <summary>Splits q into required clauses: +("a" OR "b"~2), +"t", AND field:"v".</summary>
        private static List<Clause> ParseQuery(string q)
        {
            var clauses = new List<Clause>();
            Clause current = null;
            var i = 0;
            while (i < q.Length)
            {
                var c = q[i];
                if (char.IsWhiteSpace(c) || c == '(' || c == ')') { i++; continue; }
                if (c == '+') { current = null; i++; continue; }
                if (q.Substring(i).StartsWith("AND ", StringComparison.Ordinal)) { current = null; i += 4; continue; }
                if (q.Substring(i).StartsWith("OR ", StringComparison.Ordinal)) { i += 3; continue; }
                if (c == '~')
                {
                    var j = i + 1;
                    while (j < q.Length && char.IsDigit(q[j])) j++;
                    if (current != null && int.TryParse(q.Substring(i + 1, j - i - 1), out var slop)) current.Slop = slop;
                    i = j;
                    continue;
                }

                string field = null;
                if (c != '"')
                {
                    var colon = q.IndexOf(':', i);
                    if (colon < 0) break;
                    field = q.Substring(i, colon - i);
                    i = colon + 1;
                }

                var phrase = ReadPhrase(q, ref i);
                if (field != null)
                {
                    clauses.Add(new Clause { Field = field, Phrases = { phrase } });
                    current = null;
                }
                else if (current != null)
                {
                    current.Phrases.Add(phrase);
                }
                else
                {
                    current = new Clause { Phrases = { phrase } };
                    clauses.Add(current);
                }
            }

            return clauses;
        }

        private static string ReadPhrase(string q, ref int i)
        {
            var sb = new StringBuilder();
            if (i < q.Length && q[i] == '"')
            {
                i++;
                while (i < q.Length && q[i] != '"')
                {
                    if (q[i] == '\\' && i + 1 < q.Length) i++;
                    sb.Append(q[i++]);
                }

                i++;
            }
            else
            {
                while (i < q.Length && !char.IsWhiteSpace(q[i])) sb.Append(q[i++]);
            }

            return sb.ToString();
        }
    }
}

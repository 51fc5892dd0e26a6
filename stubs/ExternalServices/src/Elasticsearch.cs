// Stand-in for Elasticsearch (the Ldi sources search: ElasticSearchService and
// SourcesSearchService through the Elasticsearch.Net low-level client). Set Ldi.ES.Endpoint to
// http://127.0.0.1:9200 and Ldi.ES.IndexName to an index of the data file. It answers GET / (the
// cluster information the client checks) and <index>[,<index>...]/_search, on every response with
// the X-elastic-product header the client requires of a server. Documents live in the data file
// under "elasticsearch": { "indices": { "<index>": [ { "_id": "...", <fields> }, ... ] } }, and an
// optional "users": { "<name>": "<password>" } turns basic authentication on.
// A search runs the query the request sends over those documents: bool (must, filter, should,
// must_not, minimum_should_match), match (operator, fuzziness, a sound-alike "soundex" analyzer),
// match_phrase, term(s), exists, match_all, constant_score, dis_max (tie_breaker), function_score
// (functions with filters, the Ldi word-count script score, boost_mode), min_score, from/size,
// sort (fields and the Ldi "fechanovedad" date script) and collapse. Scores count the words
// matched (times any boost), not Lucene's relevance formula.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ExternalServices
{
    public static class Elasticsearch
    {
        private const string ProductHeader = "X-elastic-product";

        public static void Map(WebApplication app, RecordStore records)
        {
            app.Use(async (context, next) =>
            {
                if (!context.Request.Path.StartsWithSegments("/gw"))
                {
                    context.Response.Headers[ProductHeader] = "Elasticsearch";
                    if (!Authorized(context.Request, records))
                    {
                        context.Response.StatusCode = 401;
                        context.Response.Headers["WWW-Authenticate"] = "Basic realm=\"security\" charset=\"UTF-8\"";
                        await context.Response.WriteAsync(Error(401, "security_exception", "unable to authenticate user").ToJsonString());
                        return;
                    }
                }

                await next();
            });

            app.MapMethods("/", new[] { "GET", "HEAD" }, () => Json(new JsonObject
            {
                ["name"] = "stand-in",
                ["cluster_name"] = "ldi-stand-in",
                ["cluster_uuid"] = "stand-in",
                ["version"] = new JsonObject
                {
                    ["number"] = "7.17.5",
                    ["build_flavor"] = "default",
                    ["build_type"] = "docker",
                    ["lucene_version"] = "8.11.1",
                    ["minimum_wire_compatibility_version"] = "6.8.0",
                    ["minimum_index_compatibility_version"] = "6.0.0-beta1"
                },
                ["tagline"] = "You Know, for Search"
            }, 200));

            app.MapMethods("/{indices}/_search", new[] { "GET", "POST" }, (HttpRequest request, string indices) => SearchAsync(request, indices, records));
        }

        private static bool Authorized(HttpRequest request, RecordStore records)
        {
            var users = records.Section("elasticsearch")?["users"] as JsonObject;
            if (users == null || users.Count == 0)
            {
                return true;
            }

            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A credential that is not valid base64 makes this call throw instead of giving the
            // 401 that Elasticsearch answers with.
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':', 2);
            return pair.Length == 2 && users[pair[0]]?.ToString() == pair[1];
        }

        private static async Task<IResult> SearchAsync(HttpRequest request, string indices, RecordStore records)
        {
            var all = records.Section("elasticsearch")?["indices"] as JsonObject ?? new JsonObject();
            var docs = new List<(string index, JsonObject doc)>();
            foreach (var index in indices.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (all[index] is not JsonArray rows)
                {
                    var error = Error(404, "index_not_found_exception", $"no such index [{index}]");
                    error["error"]!["index"] = index;
                    return Json(error, 404);
                }

                docs.AddRange(rows.OfType<JsonObject>().Select(d => (index, d)));
            }

            JsonObject body;
            using (var reader = new StreamReader(request.Body, Encoding.UTF8))
            {
                var text = await reader.ReadToEndAsync();
                try
                {
                    body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
                }
                catch (JsonException e)
                {
                    return Json(Error(400, "parse_exception", e.Message), 400);
                }
            }

            List<(string index, JsonObject doc, double score)> hits;
            try
            {
                var query = body["query"] as JsonObject ?? new JsonObject { ["match_all"] = new JsonObject() };
                hits = docs
                    .Select(d => (d.index, d.doc, result: Evaluate(query, d.doc)))
                    .Where(x => x.result.matched)
                    .Select(x => (x.index, x.doc, score: x.result.score))
                    .ToList();
            }
            catch (NotSupportedException e)
            {
                return Json(Error(400, "parsing_exception", e.Message), 400);
            }

            if (body["min_score"] != null)
            {
                var min = body["min_score"]!.GetValue<double>();
                hits = hits.Where(h => h.score >= min).ToList();
            }

            hits = Sort(hits, body["sort"]);

            if (body["collapse"]?["field"] is JsonNode collapseField)
            {
                var field = collapseField.ToString();
                hits = hits.GroupBy(h => Text(Field(h.doc, field)).FirstOrDefault() ?? h.doc["_id"]?.ToString()).Select(g => g.First()).ToList();
            }

            var from = body["from"]?.GetValue<int>() ?? 0;
            var size = body["size"]?.GetValue<int>() ?? 10;
            var page = new JsonArray();
            foreach (var hit in hits.Skip(from).Take(size))
            {
                var source = (JsonObject)hit.doc.DeepClone();
                var id = source["_id"]?.ToString() ?? (hit.doc.GetHashCode() & 0x7fffffff).ToString(CultureInfo.InvariantCulture);
                source.Remove("_id");
                page.Add(new JsonObject
                {
                    ["_index"] = hit.index,
                    ["_type"] = "_doc",
                    ["_id"] = id,
                    ["_score"] = hit.score,
                    ["_source"] = source
                });
            }

            // The response differs from Elasticsearch in three ways. took is always 1, where
            // Elasticsearch reports the milliseconds spent. The total is always the exact count
            // with relation "eq", where Elasticsearch stops counting at 10000 by default.
            // max_score is still filled in when sorting by a field, where Elasticsearch gives
            // null.
            return Json(new JsonObject
            {
                ["took"] = 1,
                ["timed_out"] = false,
                ["_shards"] = new JsonObject { ["total"] = 1, ["successful"] = 1, ["skipped"] = 0, ["failed"] = 0 },
                ["hits"] = new JsonObject
                {
                    ["total"] = new JsonObject { ["value"] = hits.Count, ["relation"] = "eq" },
                    ["max_score"] = hits.Count == 0 ? null : hits.Max(h => h.score),
                    ["hits"] = page
                }
            }, 200);
        }

        private static (bool matched, double score) Evaluate(JsonObject query, JsonObject doc)
        {
            // A query object with more than one key throws InvalidOperationException from
            // Single(). Only NotSupportedException becomes a 400, so this does not give the 400
            // parsing_exception Elasticsearch returns.
            var (kind, spec) = query.Single();
            switch (kind)
            {
                case "match_all":
                    return (true, Boost(spec, 1));

                case "match":
                case "match_phrase":
                {
                    var (field, value) = ((JsonObject)spec!).Single();
                    var options = value as JsonObject;
                    var text = options != null ? options["query"]?.ToString() : value?.ToString();
                    var values = Text(Field(doc, field));
                    if (kind == "match_phrase")
                    {
                        return values.Any(v => TextMatching.ContainsPhrase(v, text)) ? (true, Boost(options, TextMatching.Words(text).Length)) : (false, 0);
                    }

                    var words = TextMatching.Words(text);
                    var docWords = values.SelectMany(TextMatching.Words).Distinct().ToArray();
                    var fuzziness = Fuzziness(options?["fuzziness"]);
                    var soundex = (options?["analyzer"]?.ToString() ?? string.Empty).Contains("soundex", StringComparison.OrdinalIgnoreCase);
                    var matched = words.Count(w => docWords.Any(d => SameWord(w, d, fuzziness, soundex)));
                    var all = string.Equals(options?["operator"]?.ToString(), "and", StringComparison.OrdinalIgnoreCase);
                    var ok = words.Length > 0 && (all ? matched == words.Length : matched > 0);
                    return ok ? (true, Boost(options, matched)) : (false, 0);
                }

                case "term":
                {
                    var (field, value) = ((JsonObject)spec!).Single();
                    var wanted = value is JsonObject o ? o["value"]?.ToString() : value?.ToString();
                    return Text(Field(doc, field)).Any(v => TextMatching.SameText(v, wanted)) ? (true, Boost(value as JsonObject, 1)) : (false, 0);
                }

                case "terms":
                {
                    var (field, value) = ((JsonObject)spec!).First(p => p.Key != "boost");
                    var wanted = (value as JsonArray ?? new JsonArray()).Select(v => v?.ToString()).ToArray();
                    return Text(Field(doc, field)).Any(v => wanted.Any(w => TextMatching.SameText(v, w))) ? (true, Boost(spec, 1)) : (false, 0);
                }

                case "exists":
                    return Text(Field(doc, spec!["field"]!.ToString())).Any(v => v.Length > 0) ? (true, Boost(spec, 1)) : (false, 0);

                case "constant_score":
                    return Evaluate((JsonObject)spec!["filter"]!, doc).matched ? (true, Boost(spec, 1)) : (false, 0);

                case "dis_max":
                {
                    var scores = Clauses(spec!["queries"]).Select(q => Evaluate(q, doc)).Where(r => r.matched).Select(r => r.score).ToList();
                    if (scores.Count == 0)
                    {
                        return (false, 0);
                    }

                    var tie = spec!["tie_breaker"]?.GetValue<double>() ?? 0;
                    var max = scores.Max();
                    return (true, Boost(spec, max + tie * (scores.Sum() - max)));
                }

                case "bool":
                {
                    var must = Clauses(spec!["must"]).Select(q => Evaluate(q, doc)).ToList();
                    var filter = Clauses(spec!["filter"]).Select(q => Evaluate(q, doc)).ToList();
                    var should = Clauses(spec!["should"]).Select(q => Evaluate(q, doc)).ToList();
                    var mustNot = Clauses(spec!["must_not"]).Select(q => Evaluate(q, doc)).ToList();
                    // Only a whole number is read here. A percentage such as "75%", which
                    // Elasticsearch accepts, makes int.Parse throw.
                    var minimumShould = spec!["minimum_should_match"] != null
                        ? int.Parse(spec!["minimum_should_match"]!.ToString(), CultureInfo.InvariantCulture)
                        : (must.Count == 0 && filter.Count == 0 && should.Count > 0 ? 1 : 0);

                    var ok = must.All(r => r.matched) && filter.All(r => r.matched) && !mustNot.Any(r => r.matched)
                        && should.Count(r => r.matched) >= minimumShould;
                    return ok ? (true, Boost(spec, must.Sum(r => r.score) + should.Where(r => r.matched).Sum(r => r.score))) : (false, 0);
                }

                case "function_score":
                {
                    var inner = spec!["query"] is JsonObject q ? Evaluate(q, doc) : (true, 1d);
                    if (!inner.Item1)
                    {
                        return (false, 0);
                    }

                    var functions = Clauses(spec!["functions"]).ToList();
                    if (spec!["script_score"] is JsonObject topScript)
                    {
                        functions.Add(new JsonObject { ["script_score"] = topScript.DeepClone() });
                    }

                    var values = new List<double>();
                    foreach (var function in functions)
                    {
                        if (function["filter"] is JsonObject f && !Evaluate(f, doc).matched)
                        {
                            continue;
                        }

                        values.Add(function["script_score"] is JsonObject script
                            ? Script(script["script"] as JsonObject, inner.Item2, doc)
                            : function["weight"]?.GetValue<double>() ?? 1);
                    }

                    // Matching function values are always multiplied. score_mode and max_boost are
                    // never read, unlike in Elasticsearch, which honours both.
                    var value = values.Count == 0 ? 1 : values.Aggregate(1d, (a, b) => a * b);
                    var score = (spec!["boost_mode"]?.ToString() ?? "multiply") switch
                    {
                        "replace" => value,
                        "sum" => inner.Item2 + value,
                        "max" => Math.Max(inner.Item2, value),
                        "min" => Math.Min(inner.Item2, value),
                        _ => inner.Item2 * value
                    };
                    return (true, Boost(spec, score));
                }

                default:
                    throw new NotSupportedException($"unknown query [{kind}]");
            }
        }

        /// <summary>
        /// The Ldi module's word-count expression: the score per searched word, lowered by
        /// wordcountweight when the document's name has a different number of words.
        /// </summary>
        private static double Script(JsonObject script, double score, JsonObject doc)
        {
            var source = script?["source"]?.ToString() ?? string.Empty;
            var parameters = script?["params"] as JsonObject;
            // Any other script source is not run. The query score comes back unchanged, where
            // Elasticsearch would execute the Painless script.
            if (!source.Contains("searchedwords", StringComparison.Ordinal) || parameters == null)
            {
                return score;
            }

            var searchedWords = parameters["searchedwords"]!.GetValue<double>();
            var weight = parameters["wordcountweight"]!.GetValue<double>();
            var nameWords = Math.Max(1, Text(Field(doc, "nombre")).Sum(v => TextMatching.Words(v).Length));
            var perWord = score / searchedWords;
            return perWord == 101 ? perWord : perWord - perWord * Math.Abs(Math.Min(2, searchedWords / nameWords + 1) - 2) * weight;
        }

        private static List<(string index, JsonObject doc, double score)> Sort(List<(string index, JsonObject doc, double score)> hits, JsonNode sort)
        {
            var keys = sort is JsonArray array ? array.ToList() : sort != null ? new List<JsonNode> { sort } : new List<JsonNode>();
            if (keys.Count == 0)
            {
                return hits.OrderByDescending(h => h.score).ToList();
            }

            IOrderedEnumerable<(string index, JsonObject doc, double score)> ordered = null;
            foreach (var key in keys)
            {
                string field;
                var descending = false;
                Func<(string index, JsonObject doc, double score), IComparable> selector;
                if (key is JsonObject o)
                {
                    var (name, options) = o.First();
                    field = name;
                    descending = string.Equals(options is JsonObject oo ? oo["order"]?.ToString() : options?.ToString(), "desc", StringComparison.OrdinalIgnoreCase);
                    if (name == "_script")
                    {
                        var source = options?["script"]?["source"]?.ToString() ?? string.Empty;
                        var dateField = source.Contains("fechanovedad", StringComparison.Ordinal) ? "fechanovedad" : null;
                        selector = h => dateField == null ? h.score : DayNumber(Text(Field(h.doc, dateField)).FirstOrDefault());
                    }
                    else
                    {
                        // Field values are compared as strings, so "10" sorts before "9". A
                        // missing field sorts as the empty string, which puts it first when
                        // ascending, whereas Elasticsearch sorts numbers numerically and puts
                        // missing values last by default.
                        selector = h => field == "_score" ? h.score : (IComparable)(Text(Field(h.doc, field)).FirstOrDefault() ?? string.Empty);
                    }
                }
                else
                {
                    field = key.ToString();
                    descending = field == "_score";
                    selector = h => field == "_score" ? h.score : (IComparable)(Text(Field(h.doc, field)).FirstOrDefault() ?? string.Empty);
                }

                ordered = ordered == null
                    ? (descending ? hits.OrderByDescending(selector) : hits.OrderBy(selector))
                    : (descending ? ordered.ThenByDescending(selector) : ordered.ThenBy(selector));
            }

            return ordered!.ToList();
        }

        /// <summary>dd/MM/yyyy as yyyyMMdd, as the Ldi sort script computes it.</summary>
        private static long DayNumber(string value)
        {
            var parts = (value ?? string.Empty).Split('/');
            return parts.Length == 3 && long.TryParse(parts[2] + parts[1].PadLeft(2, '0') + parts[0].PadLeft(2, '0'), out var n) ? n : 0;
        }

        private static bool SameWord(string wanted, string word, int fuzziness, bool soundex)
        {
            if (soundex)
            {
                return TextMatching.Soundex(wanted) == TextMatching.Soundex(word);
            }

            return wanted == word || (fuzziness > 0 && TextMatching.Distance(wanted, word) <= fuzziness);
        }

        private static int Fuzziness(JsonNode value)
        {
            var text = value?.ToString();
            // Any non-numeric fuzziness, such as "AUTO", becomes 1 here. In Elasticsearch, AUTO
            // allows 0 edits for terms of one or two characters, 1 for three to five, and 2 for
            // longer ones.
            return string.IsNullOrEmpty(text) ? 0 : int.TryParse(text, out var n) ? n : 1;
        }

        private static double Boost(JsonNode spec, double score)
        {
            return spec is JsonObject o && o["boost"] != null ? score * o["boost"]!.GetValue<double>() : score;
        }

        private static IEnumerable<JsonObject> Clauses(JsonNode node)
        {
            return node switch
            {
                JsonArray a => a.OfType<JsonObject>(),
                JsonObject o => new[] { o },
                _ => Array.Empty<JsonObject>()
            };
        }

        /// <summary>The value of a (dotted) field, matching its name first exactly, then ignoring case.</summary>
        private static JsonNode Field(JsonObject doc, string path)
        {
            JsonNode node = doc;
            foreach (var part in path.Split('.'))
            {
                if (node is not JsonObject o)
                {
                    return null;
                }

                // The case-insensitive fallback makes "Nombre" find "nombre". Elasticsearch field
                // names are case-sensitive, so it would find nothing.
                node = o[part] ?? o.FirstOrDefault(p => string.Equals(p.Key, part, StringComparison.OrdinalIgnoreCase)).Value;
            }

            return node;
        }

        private static IEnumerable<string> Text(JsonNode node)
        {
            return node switch
            {
                null => Array.Empty<string>(),
                JsonArray a => a.Where(x => x != null).Select(x => x!.ToString()),
                _ => new[] { node.ToString() }
            };
        }

        private static JsonObject Error(int status, string type, string reason)
        {
            var cause = new JsonObject { ["type"] = type, ["reason"] = reason };
            return new JsonObject
            {
                ["error"] = new JsonObject { ["root_cause"] = new JsonArray(cause), ["type"] = type, ["reason"] = reason },
                ["status"] = status
            };
        }

        private static IResult Json(JsonObject body, int status)
        {
            return Results.Text(body.ToJsonString(), "application/json; charset=UTF-8", Encoding.UTF8, status);
        }
    }
}

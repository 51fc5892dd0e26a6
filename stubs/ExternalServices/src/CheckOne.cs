// Stand-in for the CheckOne service (Cho module, CheckOneClient): log-in, the report of a person
// and its PDF document, and the reference categories. Point the host setting Cho.Cho.BaseUri
// (ChoHostSettingsApplicationService) at http://127.0.0.1:9200/gw/checkone; Cho.Cho.UserName and
// Cho.Cho.Password name one of the data file's users.
//   POST /gw/checkone/api/login                     form email, password -> { success: { id, usuario, name, email, token } }
//   POST /gw/checkone/api/v2/checkone               Bearer token; JSON iddocumento, canal, cantidadresultados, nse, ...
//                                                   -> { res: { idtributaria, documento, nombre, plan, bloques } }
//   GET  /gw/checkone/api/v2/checkone/pdf/{id}      the report as a PDF (the URL the report's LDISASPDF_MNT block names)
//   POST /gw/checkone/api/categorias/v1/{predictor-ingresos|cmi|situacion-bcra}
//                                                   Bearer token; JSON nombre | segmento | descripcion -> [ categories ]
// Records live in the data file under "checkone": { "users": [ { email, password, id, usuario, name } ],
// "informes": [ { iddocumento, idtributaria, nombre, bloques: { "LDISASPEP_MNT": { res, cantRes, valorS,
// valorD, info: [...] }, ... } } ], "categorias": { "predictor-ingresos": [...], "cmi": [...],
// "situacion-bcra": [...] } }. A report answers the identification asked (its iddocumento or
// idtributaria, digits only); its info lists are cut to cantidadresultados, the NSE block is left out
// unless nse is true, and a PDF block pointing back here is added. An identification no record holds,
// or a request without one, is answered 400 with the service's error object { error_code, error },
// as the client and the batch evaluation expect of a person the service does not know; a missing or
// unknown token is answered 401 the same way.
using System;
using System.Collections.Concurrent;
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
    public static class CheckOne
    {
        private const string Root = "/gw/checkone";

        // Tokens handed out by the log-in, with the user they belong to.
        private static readonly ConcurrentDictionary<string, string> Tokens = new ConcurrentDictionary<string, string>();

        private static readonly Dictionary<string, string> CategoryKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // path -> (the request's property, the category's own name field)
            ["predictor-ingresos"] = "nombre:predictor",
            ["cmi"] = "segmento:cmi",
            ["situacion-bcra"] = "descripcion:situacion"
        };

        public static void Map(WebApplication app, RecordStore records)
        {
            app.MapPost(Root + "/api/login", (HttpRequest request) => LoginAsync(request, records));
            app.MapPost(Root + "/api/v2/checkone", (HttpRequest request) => ReportAsync(request, records));
            app.MapGet(Root + "/api/v2/checkone/pdf/{id}", (string id, string canal) => Document(id, canal, records));
            app.MapPost(Root + "/api/categorias/v1/{category}", (HttpRequest request, string category) => CategoriesAsync(request, category, records));
        }

        private static JsonObject Section(RecordStore records) => records.Section("checkone") as JsonObject ?? new JsonObject();

        private static IResult Fail(int status, string message)
        {
            var body = new JsonObject { ["error_code"] = status, ["error"] = message };
            return Results.Text(body.ToJsonString(), "application/json", Encoding.UTF8, status);
        }

        private static async Task<IResult> LoginAsync(HttpRequest request, RecordStore records)
        {
            if (!request.HasFormContentType)
            {
                return Fail(400, "email and password are required");
            }

            var form = await request.ReadFormAsync();
            var email = form["email"].ToString();
            var password = form["password"].ToString();
            var user = (Section(records)["users"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .FirstOrDefault(u => string.Equals(u["email"]?.ToString(), email, StringComparison.OrdinalIgnoreCase) && u["password"]?.ToString() == password);

            if (user == null)
            {
                return Fail(401, "Invalid credentials");
            }

            var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
            Tokens[token] = email;

            var success = new JsonObject
            {
                ["id"] = user["id"]?.DeepClone() ?? 1,
                ["usuario"] = user["usuario"]?.ToString() ?? email,
                ["name"] = user["name"]?.ToString() ?? email,
                ["email"] = email,
                ["token"] = token
            };

            return Results.Text(new JsonObject { ["success"] = success }.ToJsonString(), "application/json", Encoding.UTF8);
        }

        private static bool Authorized(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && Tokens.ContainsKey(header.Substring(7).Trim());
        }

        private static async Task<JsonObject> ReadBodyAsync(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            try
            {
                return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string Digits(string value) => new string((value ?? string.Empty).Where(char.IsDigit).ToArray());

        private static JsonObject FindReport(RecordStore records, string identification)
        {
            var wanted = Digits(identification);
            if (wanted.Length == 0)
            {
                return null;
            }

            return (Section(records)["informes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .FirstOrDefault(r => Digits(r["iddocumento"]?.ToString()) == wanted || Digits(r["idtributaria"]?.ToString()) == wanted);
        }

        private static async Task<IResult> ReportAsync(HttpRequest request, RecordStore records)
        {
            if (!Authorized(request))
            {
                return Fail(401, "Unauthorized");
            }

            var body = await ReadBodyAsync(request);
            if (body == null)
            {
                return Fail(400, "Invalid JSON body");
            }

            var identification = body["iddocumento"]?.ToString();
            if (string.IsNullOrWhiteSpace(identification))
            {
                return Fail(400, "iddocumento is required");
            }

            var record = FindReport(records, identification);
            if (record == null)
            {
                return Fail(400, $"No data found for {identification}");
            }

            var plan = body["canal"]?.ToString();
            var limit = body["cantidadresultados"] is JsonValue l && l.TryGetValue<int>(out var n) && n > 0 ? n : (int?)null;
            var nse = body["nse"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

            var blocks = new JsonObject();
            foreach (var (name, value) in (record["bloques"] as JsonObject ?? new JsonObject()))
            {
                if (value is not JsonObject block || (!nse && name == "LDISASNSE_MNT"))
                {
                    continue;
                }

                var copy = (JsonObject)block.DeepClone();
                if (copy["info"] is JsonArray info)
                {
                    var kept = new JsonArray(info.Take(limit ?? info.Count).Select(x => x?.DeepClone()).ToArray());
                    copy["info"] = kept;
                    copy["cantRes"] ??= info.Count;
                    copy["cantMos"] = kept.Count;
                }

                blocks[name] = copy;
            }

            var id = Digits(record["iddocumento"]?.ToString() ?? record["idtributaria"]?.ToString());
            var url = $"{request.Scheme}://{request.Host}{request.PathBase}{Root}/api/v2/checkone/pdf/{id}";
            if (!string.IsNullOrEmpty(plan))
            {
                url += "?canal=" + Uri.EscapeDataString(plan);
            }

            blocks["LDISASPDF_MNT"] = new JsonObject { ["res"] = 1, ["valorS"] = url };

            var res = new JsonObject
            {
                ["idtributaria"] = record["idtributaria"]?.ToString(),
                ["documento"] = record["iddocumento"]?.ToString(),
                ["nombre"] = record["nombre"]?.ToString(),
                ["plan"] = plan,
                ["bloques"] = blocks
            };

            return Results.Text(new JsonObject { ["res"] = res }.ToJsonString(), "application/json", Encoding.UTF8);
        }

        private static IResult Document(string id, string canal, RecordStore records)
        {
            var record = FindReport(records, id);
            if (record == null)
            {
                return Fail(404, $"No document for {id}");
            }

            var lines = new List<string>
            {
                "CheckOne report",
                string.Empty,
                "Name: " + record["nombre"],
                "Document: " + record["iddocumento"],
                "Tax id: " + record["idtributaria"],
                "Plan: " + canal,
                string.Empty
            };

            foreach (var (name, value) in (record["bloques"] as JsonObject ?? new JsonObject()))
            {
                if (value is not JsonObject block || block["res"]?.GetValue<int>() <= 0)
                {
                    continue;
                }

                var head = name + ": " + (block["cantRes"] ?? block["res"]);
                if (block["valorS"] != null) head += " " + block["valorS"];
                if (block["valorD"] != null) head += " " + block["valorD"];
                lines.Add(head);
                foreach (var row in (block["info"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    lines.Add("    " + string.Join("; ", row.Where(p => p.Value != null).Select(p => p.Key + "=" + p.Value)));
                }
            }

            return Results.File(SimplePdf.Write(lines), "application/pdf", $"checkone-{id}.pdf");
        }

        private static async Task<IResult> CategoriesAsync(HttpRequest request, string category, RecordStore records)
        {
            if (!Authorized(request))
            {
                return Fail(401, "Unauthorized");
            }

            if (!CategoryKeys.TryGetValue(category, out var keys))
            {
                return Fail(404, $"Unknown category '{category}'");
            }

            var body = await ReadBodyAsync(request);
            var parts = keys.Split(':');
            var asked = body?[parts[0]]?.ToString();
            if (string.IsNullOrWhiteSpace(asked))
            {
                return Fail(400, parts[0] + " is required");
            }

            var list = (Section(records)["categorias"] as JsonObject)?[category] as JsonArray;
            if (list == null || list.Count == 0)
            {
                return Fail(400, $"No categories for '{category}'");
            }

            // The category asked is marked "seleccionado": by its name, or by the range
            // (minimo..maximo) that holds the value asked when it is a number.
            var number = decimal.TryParse(asked, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;
            var answer = new JsonArray();
            foreach (var item in list.OfType<JsonObject>())
            {
                var copy = (JsonObject)item.DeepClone();
                var byName = TextMatching.SameText(item[parts[1]]?.ToString(), asked);
                var byRange = number.HasValue && item["minimo"] != null && item["maximo"] != null
                    && number >= item["minimo"]!.GetValue<decimal>() && number <= item["maximo"]!.GetValue<decimal>();
                copy["seleccionado"] = byName || byRange ? 1 : 0;
                answer.Add(copy);
            }

            return Results.Text(answer.ToJsonString(), "application/json", Encoding.UTF8);
        }
    }

    /// <summary>
    /// Writes text lines into a plain PDF (A4 pages, Helvetica, WinAnsi text), enough for a report
    /// that a reader opens and pdftotext reads.
    /// </summary>
    public static class SimplePdf
    {
        public static byte[] Write(IEnumerable<string> lines)
        {
            // Each line is cut into pieces of at most 95 characters, and the pieces are grouped by
            // 60 into pages. The page count is rounded up and never below one: 130 pieces give
            // pages of 60, 60 and 10, and an empty list still gives one blank page.
            const int perPage = 60;
            var all = lines.SelectMany(l => Wrap(l ?? string.Empty, 95)).ToList();
            var pages = Enumerable.Range(0, Math.Max(1, (all.Count + perPage - 1) / perPage))
                .Select(p => all.Skip(p * perPage).Take(perPage).ToList()).ToList();

            // Objects: 1 catalog, 2 pages, 3 font, then a page and its content per page.
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => $"{4 + 2 * i} 0 R")) + $"] /Count {pages.Count} >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };

            foreach (var page in pages)
            {
                // The text starts at 50,800 in 10-point F1 with a 13-point leading, and each T*
                // steps down one line, so the 60th line sits at 800 - 59*13 = 33 on the
                // 842-point-high page.
                var content = new StringBuilder("BT /F1 10 Tf 50 800 Td 13 TL\n");
                foreach (var line in page)
                {
                    content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
                }

                content.Append("ET");
                // Objects are numbered from 1 in list order, so the page takes the next number and
                // its content the one after it. The first page is 4 with content 5, matching the 4
                // + 2i references in the Pages object.
                var pageNumber = objects.Count + 1;
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {pageNumber + 1} 0 R >>");
                // Length is counted in Latin1 bytes, the encoding Put writes the stream in, so it
                // matches the bytes between stream and endstream.
                objects.Add($"<< /Length {Latin1.GetByteCount(content.ToString())} >>\nstream\n{content}\nendstream");
            }

            using var stream = new MemoryStream();
            void Put(string s) { var bytes = Latin1.GetBytes(s); stream.Write(bytes, 0, bytes.Length); }

            Put("%PDF-1.4\n");
            var offsets = new List<long>();
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(stream.Position);
                Put($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }

            var xref = stream.Position;
            // Object 0 is the free head of the list. Each later entry is exactly 20 bytes
            // (10-digit offset, generation, n, two-byte end of line), as the cross-reference table
            // requires. The offsets are byte positions because Latin1 writes one byte per
            // character.
            Put($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
            {
                Put(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            }

            Put($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return stream.ToArray();
        }

        private static readonly Encoding Latin1 = Encoding.Latin1;

        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (var c in text)
            {
                // Backslash and parentheses would end or break the PDF literal string, so they are
                // escaped. Characters above 255 have no Latin1 byte and become '?'.
                if (c == '\\' || c == '(' || c == ')') sb.Append('\\').Append(c);
                else if (c > 255) sb.Append('?');
                else sb.Append(c);
            }

            return sb.ToString();
        }

        private static IEnumerable<string> Wrap(string line, int width)
        {
            if (line.Length <= width)
            {
                yield return line;
                yield break;
            }

            // Continuation pieces get four leading spaces: a 200-character line gives 95
            // characters, then four spaces plus 95, then four spaces plus 10.
            for (var i = 0; i < line.Length; i += width)
            {
                yield return (i == 0 ? string.Empty : "    ") + line.Substring(i, Math.Min(width, line.Length - i));
            }
        }
    }
}

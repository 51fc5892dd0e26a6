// Stand-in for the RiesgoOnLine people search (Cho module, RiesgoOnLineClient). Point the host
// setting Cho.ROL.BaseUri (ChoHostSettingsApplicationService) at http://127.0.0.1:9200/gw/rol;
// Cho.ROL.UserName and Cho.ROL.Password name one of the data file's users.
//   GET /gw/rol/api/informes?username=&password=&buscar=<term>[&pagina=<n>]
//       -> { Resultado: [ persons ], Pagina, Paginas, Registros, Registros_Por_Pagina }
// Records live in the data file under "riesgoonline": { "users": [ { username, password } ],
// "registrosPorPagina": 10, "personas": [ { Cuit, Nombre, Documento, Tipo, Sexo, Edad,
// Fecha_Nacimiento, Clase, Domicilio, Actividad, Pais }, ... ] }. A term of digits matches a
// person's Cuit or Documento; any other term matches the people whose Nombre holds all its words
// (case and accents ignored). A term nobody matches is answered with an empty Resultado and
// Registros 0; wrong credentials with 401.
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ExternalServices
{
    public static class RiesgoOnLine
    {
        public static void Map(WebApplication app, RecordStore records)
        {
            app.MapGet("/gw/rol/api/informes", (HttpRequest request) => Search(request, records));
        }

        private static IResult Search(HttpRequest request, RecordStore records)
        {
            var section = records.Section("riesgoonline") as JsonObject ?? new JsonObject();
            var username = request.Query["username"].ToString();
            var password = request.Query["password"].ToString();
            var known = (section["users"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Any(u => u["username"]?.ToString() == username && u["password"]?.ToString() == password);
            if (!known)
            {
                return Results.Text(new JsonObject { ["error"] = "Usuario o clave incorrectos" }.ToJsonString(), "application/json", Encoding.UTF8, 401);
            }

            var term = request.Query["buscar"].ToString();
            if (string.IsNullOrWhiteSpace(term))
            {
                return Results.Text(new JsonObject { ["error"] = "Falta el parámetro buscar" }.ToJsonString(), "application/json", Encoding.UTF8, 400);
            }

            var digits = new string(term.Where(char.IsDigit).ToArray());
            var byNumber = digits.Length > 0 && term.All(c => char.IsDigit(c) || c == '-' || c == '.' || c == ' ');
            var words = TextMatching.Words(term);

            var found = (section["personas"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Where(p => byNumber
                    ? Digits(p["Cuit"]) == digits || Digits(p["Documento"]) == digits
                    : words.Length > 0 && words.All(w => TextMatching.Words(p["Nombre"]?.ToString()).Contains(w)))
                .ToList();

            var perPage = section["registrosPorPagina"] is JsonValue v && v.TryGetValue<int>(out var n) && n > 0 ? n : 10;
            var page = int.TryParse(request.Query["pagina"], out var p) && p > 0 ? p : 1;
            var pages = (found.Count + perPage - 1) / perPage;

            var answer = new JsonObject
            {
                ["Resultado"] = new JsonArray(found.Skip((page - 1) * perPage).Take(perPage).Select(x => x.DeepClone()).ToArray()),
                ["Pagina"] = page,
                ["Paginas"] = pages,
                ["Registros"] = found.Count,
                ["Registros_Por_Pagina"] = perPage
            };

            return Results.Text(answer.ToJsonString(), "application/json", Encoding.UTF8);
        }

        private static string Digits(JsonNode value) => new string((value?.ToString() ?? string.Empty).Where(char.IsDigit).ToArray());
    }
}

/*
 * Runs the Ldi module's host and tenant services against a local server seeded with canned
 * search-index and gateway records. LdiStandIn hands a name and those records to its
 * ExternalStandIn base, whose Address the tests then write into the module's settings. SetUpAsync
 * performs the shared configuration once, behind a static gate: source kind, sources, settings and
 * a default search configuration. It keeps that configuration's id for the batch test. Every
 * request goes through SendRaw on the fixture's test server, and Call, Get and Send parse or
 * return its body. Result asserts success before handing back the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The stand-in servers of the Ldi module (stubs/ExternalServices: Elasticsearch and the Ldi
    /// gateways) on a free loopback port, answering from the records written here.
    /// </summary>
    public sealed class LdiStandIn : ExternalStandIn
    {
        /// <summary>
        /// Two groups: index documents and users for the search engine, and records keyed by
        /// gateway path. Two index documents share a name and document number but sit under
        /// different sources; only T_OFAC and T_ONU become configured sources, so a name search
        /// finds one hit. In the corporate records, correlativo 77 ties document 20111222 to the
        /// first entity, not the one numbered 88.
        /// </summary>
        private const string Records = @"{
  ""elasticsearch"": {
    ""users"": { ""ldi"": ""ldi-secret"" },
    ""indices"": {
      ""ldi"": [
        { ""_id"": ""1001"", ""fuente"": ""T_OFAC"", ""source"": ""T_OFAC"", ""nombre"": ""JUAN CARLOS PEREZ"", ""number"": ""20111222"", ""iddocumento"": ""20111222"", ""observaciones"": ""SDN"", ""fechanovedad"": ""01/02/2026"" },
        { ""_id"": ""2002"", ""fuente"": ""T_ONU"", ""source"": ""T_ONU"", ""nombre"": ""MARIA ELENA GOMEZ"", ""number"": ""30999888"", ""iddocumento"": ""30999888"", ""fechanovedad"": ""15/03/2026"" },
        { ""_id"": ""3003"", ""fuente"": ""A_SAN"", ""source"": ""A_SAN"", ""nombre"": ""JUAN CARLOS PEREZ"", ""number"": ""20111222"", ""iddocumento"": ""20111222"", ""fechanovedad"": ""01/02/2026"" }
      ],
      ""igj_autoridades"": [ { ""numero_correlativo"": ""77"", ""numero_documento"": ""20111222"", ""tipo_documento"": ""1"" } ],
      ""igj_entidades"": [ { ""numero_correlativo"": ""77"", ""nombre"": ""ACME SA"" }, { ""numero_correlativo"": ""88"", ""nombre"": ""OTHER SA"" } ]
    }
  },
  ""ldi"": {
    ""informacion-fiscal"": [ { ""nro"": ""20201112223"", ""personaReturn"": { ""datosGenerales"": { ""apellido"": ""PEREZ"", ""nombre"": ""JUAN CARLOS"" } } } ],
    ""bulletins"": [ { ""id"": ""bo-1"", ""attr_filepath"": ""/home/BOLETINES/2024/ar/"", ""attr_filename"": ""bo-1.pdf"", ""pais"": ""Argentina"", ""anio"": 2024, ""content"": ""Se cita a JUAN CARLOS PEREZ en la causa 1234."" } ],
    ""packs/rues"": [ { ""identificacion"": ""900123456"", ""denominacion"": ""ACME COLOMBIA SAS"" } ],
    ""packs/rucom"": [ { ""identificacion"": ""79123456"", ""rol"": ""comercializador"", ""nro_Codigo"": ""RUCOM-1"", ""estado"": ""CERTIFICADO"" } ]
  }
}";

        /// <summary>
        /// The name and the records go to the base, which answers requests from them.
        /// </summary>
        public LdiStandIn() : base("ldi", Records)
        {
        }
    }

    /// <summary>
    /// The Ldi jobs over HTTP: the host admin's sources, kinds and settings, the tenant admin's
    /// search configuration, searches against the stand-ins, the registered evaluation and its
    /// certificate, the gateways and the batch controls.
    /// </summary>
    [Collection("Host")]
    public class LdiTests : IClassFixture<LdiStandIn>
    {
        /// <summary>
        /// Prefix of the application-service routes; the SaaS API route in the last test is written
        /// in full.
        /// </summary>
        private const string Api = "/api/services/app/";
        /// <summary>
        /// Serializes SetUpAsync so two tests starting together cannot both create the shared
        /// sources and configuration.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Static like the gate, because xUnit creates a new instance per test; set only once the
        /// whole setup has succeeded.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// The default search configuration's id, read by the batch test after it calls SetUpAsync.
        /// </summary>
        private static long _searchConfigurationId;

        private readonly ComplianceHostFixture _host;
        private readonly LdiStandIn _standIn;

        public LdiTests(ComplianceHostFixture host, LdiStandIn standIn)
        {
            _host = host;
            _standIn = standIn;
        }

        [Fact]
        public async Task Host_sources_are_created_listed_toggled_deleted_and_a_nameless_one_or_deleting_their_kind_is_refused()
        {
            // An empty tenant name logs in as the host admin, who owns sources and kinds.
            var token = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "");
            var kind = (int)(await Call("LdiHostConfiguration/CreateOrUpdateHostSourceKind", new { code = "TMP", legend = "Temporary" }, token))["result"]["id"];
            var source = (int)(await Call("LdiHostConfiguration/CreateOrUpdateHostSource", new { name = "T_TMP", kindId = kind, caption = "Temporary list", isEnabled = true }, token))["result"]["id"];
            // The kind still has a source, so deleting it is refused; it succeeds at the end once
            // the source is gone.
            var inUse = await Call("LdiHostConfiguration/DeleteHostSourceKind", new { id = kind }, token);
            Assert.Equal("The source kind is in use and cannot be deleted.", (string)inUse["error"]["message"]);

            // ContinueWith reaches into the finished call's answer to get the items array for the
            // assertion.
            Assert.Contains(await Call("LdiHostConfiguration/GetSources", new { maxResultCount = 100 }, token).ContinueWith(t => t.Result["result"]["items"]), x => (int)x["id"] == source);
            // The source was created enabled, so one toggle reports it disabled.
            Assert.False((bool)(await Call("LdiHostConfiguration/ToggleSourceEnabled", new { id = source }, token))["result"]["isEnabled"]);

            var nameless = await Call("LdiHostConfiguration/CreateOrUpdateHostSource", new { name = "", kindId = kind, caption = "x" }, token);
            Assert.Equal("The source needs a name.", (string)nameless["error"]["message"]);

            await Call("LdiHostConfiguration/DeleteHostSource", new { id = source }, token);
            // The deleted source can no longer be loaded for editing.
            var gone = await Get("LdiHostConfiguration/GetSourceForEdit?id=" + source, token);
            Assert.False((bool)gone["success"]);
            Assert.True((bool)(await Call("LdiHostConfiguration/DeleteHostSourceKind", new { id = kind }, token))["success"]);
        }

        [Fact]
        public async Task Search_finds_the_listed_person_not_the_other_and_refuses_a_search_without_terms()
        {
            var token = await SetUpAsync();

            // Only the hit from a configured source counts: the record under A_SAN with the same
            // name is left out, giving one match.
            var listed = Result(await Call("LdiEvaluation/SearchSources", new { searchedName = "Juan Perez", factorSimilitud = 80, factorSimilitudInverso = 10 }, token));
            Assert.Equal(1, (int)listed["matchCount"]);
            Assert.Equal("JUAN CARLOS PEREZ", (string)listed["hits"][0]["nombre"]);
            Assert.Equal("T_OFAC", (string)listed["hits"][0]["fuente"]["name"]);

            var other = (await Call("LdiEvaluation/SearchSources", new { searchedName = "Roberto Fernandez", factorSimilitud = 80, factorSimilitudInverso = 10 }, token))["result"];
            Assert.Equal(0, (int)other["matchCount"]);

            // A search by document alone finds the record whose number matches.
            var byDocument = (await Call("LdiEvaluation/SearchSources", new { searchedDocument = "30999888", factorSimilitud = 80, factorSimilitudInverso = 10 }, token))["result"];
            Assert.Equal("MARIA ELENA GOMEZ", (string)byDocument["hits"].Single()["nombre"]);

            // Neither name nor document is given, so the search is refused.
            var empty = await Call("LdiEvaluation/SearchSources", new { factorSimilitud = 80 }, token);
            Assert.Equal("The search request is empty.", (string)empty["error"]["message"]);
        }

        [Fact]
        public async Task A_registered_evaluation_gives_its_certificate_as_a_pdf()
        {
            var token = await SetUpAsync();
            var found = Result(await Call("LdiEvaluation/SearchSources", new { searchedName = "Juan Perez", factorSimilitud = 80, factorSimilitudInverso = 10 }, token));

            // The search's system result, terms and hits are sent back, each hit labelled and
            // evaluated, as the registration expects.
            var registered = await Call("LdiEvaluation/RegisterEvaluation", new
            {
                searchedName = "Juan Perez",
                searchedDocument = "20111222",
                searchedIdTributaria = "20201112223",
                systemResult = found["systemResult"],
                evaluation = 2,
                opinion = "Same person as the listed one.",
                sourcesSearchTerms = found["terms"],
                matches = found["hits"].Select(h => new { hit = h, labels = new[] { "sanctions" }, evaluation = 2 }).ToArray(),
                bulletins = new object[0]
            }, token);
            var evaluationId = (long)registered["result"]["evaluationId"];
            Assert.True(evaluationId > 0);
            var stored = Result(await Get($"LdiEvaluation/GetSearchSettings?evaluationId={evaluationId}", token));
            // Compared as a tuple, so both stored values are checked in one assertion.
            Assert.Equal(("20111222", "20201112223"), ((string)stored["searchedDocument"], (string)stored["searchedIdTributaria"]));

            var file = (await Call("LdiEvaluation/GetCertificate", new { evaluationId, comments = "Checked", includeOpinion = true, includeNegativeResults = true, includeSearchedSources = true }, token))["result"];
            var pdf = await _host.DownloadTempFileAsync(file, token);
            // Every PDF file starts with the bytes "%PDF".
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));

            // An unknown evaluation has no certificate.
            var unknown = await Call("LdiEvaluation/GetCertificate", new { evaluationId = 999999 }, token);
            Assert.False((bool)unknown["success"]);
        }

        [Fact]
        public async Task Bulletins_tax_information_a_pack_and_the_corporate_mesh_answer_from_the_stand_ins()
        {
            var token = await SetUpAsync();

            var bulletins = Result(await Call("LdiEvaluation/SearchBulletins", new { query = new { name = "Juan Carlos Perez", country = "Argentina" }, rows = 10 }, token));
            Assert.Equal("bo-1", (string)bulletins["bulletins"].Single()["id"]);
            // The highlighting marks the matched text with em tags.
            Assert.Contains("<em>", (string)bulletins["bulletins"][0]["highlighting"]);
            // The url keeps the year and country part of the record's path and its file name,
            // under a different base.
            Assert.Equal("http://bulletins.example:81/2024/ar/bo-1.pdf", (string)bulletins["bulletins"][0]["url"]);

            var fiscal = (await Get("LdiEvaluation/GetInformacionFiscal?idTributaria=20201112223", token))["result"];
            Assert.Equal("PEREZ", (string)fiscal["informacionFiscal"]["personaReturn"]["datosGenerales"]["apellido"]);

            var rues = (await Get("LdiEvaluation/GetPackColombiaRUES?identificacion=900123456", token))["result"];
            Assert.Equal("ACME COLOMBIA SAS", (string)rues["packColombiaRUES"].Single()["denominacion"]);
            var none = (await Get("LdiEvaluation/GetPackColombiaRUES?identificacion=1", token))["result"];
            // An unknown identification yields an empty list, not an error.
            Assert.Empty(none["packColombiaRUES"]);
            // A RUCOM entry without an error code is an answer, not a failure.
            var rucom = (await Get("LdiEvaluation/GetPackColombiaRUCOM?identificacion=79123456", token))["result"];
            Assert.Equal("RUCOM-1", (string)rucom["packColombiaRUCOM"]["nro_Codigo"]);
            Assert.Equal(JTokenType.Null, rucom["message"].Type);

            // The document is linked to the entity through the shared correlativo, and the other
            // entity is not returned.
            var companies = Result(await Get("LdiEvaluation/GetCorporateMeshSociedades?numeroDocumento=20111222&tipoDocumento=1", token));
            Assert.Equal("ACME SA", (string)companies.Single()["nombre"]);
        }

        [Fact]
        public async Task A_batch_control_is_created_scheduled_and_a_second_with_its_name_is_refused()
        {
            var token = await SetUpAsync();
            // Uses the configuration id saved by SetUpAsync, which the line above has run.
            var control = new { name = "Monthly customers", segmentName = "People.Person.All", searchConfigurationId = _searchConfigurationId, searchName = true, searchDocument = true };
            var id = (long)(await Call("LdiBatch/CreateOrUpdateBatchControlConfig", control, token))["result"]["id"];

            // The identical payload again, with no id, is refused by name.
            var duplicate = await Call("LdiBatch/CreateOrUpdateBatchControlConfig", control, token);
            Assert.Equal("A batch control with that name already exists.", (string)duplicate["error"]["message"]);

            Assert.True((bool)(await Call("LdiBatch/ScheduleBatchControlProcess", new { batchControlConfigId = id, isActive = true, hour = 3, monday = true }, token))["success"]);
            var schedule = (await Get("LdiBatch/GetBatchControlConfigForSchedule?id=" + id, token))["result"];
            Assert.True((bool)schedule["isActive"]);
            Assert.Equal(3, (int)schedule["hour"]);

            // 00:30 an hour east of UTC is 23:30 UTC.
            Assert.True((bool)(await Call("LdiBatch/ScheduleBatchControlProcess", new { batchControlConfigId = id, isActive = true, hour = 0, minute = 30, timeZoneOffset = -60 }, token))["success"]);
            schedule = Result(await Get("LdiBatch/GetBatchControlConfigForSchedule?id=" + id, token));
            // Only the time of day is compared, since the date of the next run depends on when the
            // test runs.
            Assert.Equal(new TimeSpan(23, 30, 0), ((DateTime)schedule["nextExecution"]).TimeOfDay);
        }

        [Fact]
        public async Task The_api_search_needs_the_SaaSApi_features_and_refuses_a_request_without_terms()
        {
            var token = await SetUpAsync();
            var body = new { nombre = "Juan Carlos Perez" };
            // Before the features are enabled the tenant admin is turned away, as 401 or 403.
            Assert.Contains((await SendRaw("POST", "/api/ldi/v1/SourcesSearch", body, token)).status, new[] { 401, 403 });

            var hostToken = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "");
            // Only the host admin can enable features, for the tenant the token belongs to.
            await _host.EnableFeaturesAsync(await _host.TenantIdAsync(token), hostToken, "Ldi.SaaSApi", "Ldi.SaaSApi.Externals");

            var found = await SendRaw("POST", "/api/ldi/v1/SourcesSearch", body, token);
            Assert.Equal(200, found.status);
            // The SaaS API answers with the search result itself, without the usual envelope.
            Assert.Equal("JUAN CARLOS PEREZ", (string)JObject.Parse(Encoding.UTF8.GetString(found.body))["hits"].Single()["nombre"]);

            var empty = await SendRaw("POST", "/api/ldi/v1/SourcesSearch", new { }, token);
            Assert.Equal(400, empty.status);
            // An empty request is a 400 whose details explain what terms are needed.
            Assert.Equal("Give a name, a document or a tax id to search.", (string)JObject.Parse(Encoding.UTF8.GetString(empty.body))["details"][0]["message"]);
        }

        /// <summary>
        /// Once per run: the host admin's source kinds, sources and Ldi settings (pointing at the
        /// stand-ins), and the tenant admin's default search configuration. Returns the tenant
        /// admin's token.
        /// </summary>
        private async Task<string> SetUpAsync()
        {
            // Logged in on every call, outside the gate; only the shared setup below runs once.
            var tenantToken = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
            await Gate.WaitAsync();
            try
            {
                if (_ready)
                {
                    return tenantToken;
                }

                var hostToken = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "");
                var kind = (JObject)(await Call("LdiHostConfiguration/CreateOrUpdateHostSourceKind", new { code = "SAN", legend = "Sanctions" }, hostToken))["result"];
                var sources = new JArray();
                // Only these two sources are created, so index records under other sources stay
                // out of searches.
                foreach (var name in new[] { "T_OFAC", "T_ONU" })
                {
                    var source = (JObject)(await Call("LdiHostConfiguration/CreateOrUpdateHostSource", new { name, kindId = (int)kind["id"], caption = name, isEnabled = true }, hostToken))["result"];
                    // Each source carries its kind object, because the search configuration is
                    // sent whole source objects.
                    source["kind"] = kind;
                    sources.Add(source);
                }

                // Bulletins, tax information and more information point at gateway paths on the
                // local server; the source search points at its base address with the index name
                // and user from the records.
                var settings = JObject.Parse(Encoding.UTF8.GetString(await Send("PUT", Api + "LdiSettings/UpdateAllSettings", new
                {
                    bulletinsSearchSettings = new { baseUri = _standIn.Address + "/gw/ldi/bulletins", userName = "bo", password = "bo" },
                    informacionFiscalSettings = new { baseUri = _standIn.Address + "/gw/ldi/informacion-fiscal" },
                    moreInfoSearchSettings = new { baseUri = _standIn.Address + "/gw/ldi/more-information" },
                    sourcesSearchSettings = new { baseUri = _standIn.Address, indexName = "ldi", userName = "ldi", password = "ldi-secret" }
                }, hostToken)));
                // Asserted here because a failed settings update would otherwise surface only as
                // confusing search failures.
                Assert.True((bool)settings["success"]);

                // The pack endpoints have no settings screen: their defaults come from appsettings.json.
                using (var uow = _host.Services.GetRequiredService<IUnitOfWorkManager>().Begin())
                {
                    await _host.Services.GetRequiredService<ISettingManager>()
                        .ChangeSettingForApplicationAsync("Ldi.PC3.Endpoint", _standIn.Address + "/gw/ldi/packs/rues");
                    await _host.Services.GetRequiredService<ISettingManager>()
                        .ChangeSettingForApplicationAsync("Ldi.PC8.Endpoint", _standIn.Address + "/gw/ldi/packs/rucom");
                    await uow.CompleteAsync();
                }

                var configuration = await Call("LdiConfiguration/CreateOrUpdateSearchConfiguration", new { name = "Standard", isDefault = true, factorSimilitud = 80, factorSimilitudInverso = 10, sources }, tenantToken);
                _searchConfigurationId = (long)configuration["result"]["id"];
                // Set last, so a failure partway through leaves the next caller to run the setup
                // again.
                _ready = true;
                return tenantToken;
            }
            finally
            {
                // Released in finally, so a failing setup does not block every other test at the
                // gate.
                Gate.Release();
            }
        }

        private async Task<JObject> Call(string service, object body, string token)
        {
            // Parses the answer envelope whatever the status, so tests can read both success and
            // error.
            return JObject.Parse(Encoding.UTF8.GetString(await Send("POST", Api + service, body, token)));
        }

        private async Task<JObject> Get(string url, string token)
        {
            return JObject.Parse(Encoding.UTF8.GetString(await Send("GET", Api + url, null, token)));
        }

        /// <summary>
        /// A request through the test server from 127.0.0.1: the Ldi services record the caller's
        /// address with each use (a required column), which the test server leaves empty otherwise.
        /// </summary>
        private async Task<byte[]> Send(string method, string url, object body, string token)
        {
            // Drops the status and keeps only the body.
            return (await SendRaw(method, url, body, token)).body;
        }

        private async Task<(int status, byte[] body)> SendRaw(string method, string url, object body, string token)
        {
            var context = await _host.Server.SendAsync(c =>
            {
                // Splits on the first question mark only, so the query string keeps any later
                // ones.
                var parts = url.Split('?', 2);
                c.Request.Method = method;
                c.Request.Path = parts[0];
                // QueryString needs the leading question mark, which the split removed.
                c.Request.QueryString = parts.Length > 1 ? new QueryString("?" + parts[1]) : QueryString.Empty;
                c.Request.Headers["Authorization"] = "Bearer " + token;
                if (body != null)
                {
                    c.Request.ContentType = "application/json";
                    c.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)));
                }

                // Without this the remote address would be empty.
                c.Connection.RemoteIpAddress = IPAddress.Loopback;
            });
            using var content = new MemoryStream();
            // The response body is copied out so the caller gets it as bytes.
            await context.Response.Body.CopyToAsync(content);
            return (context.Response.StatusCode, content.ToArray());
        }

        /// <summary>The answer's result, failing with the answer's error message when there is none.</summary>
        private static JToken Result(JObject answer)
        {
            // Fails with the answer's error message as the assertion text, so a failing call shows
            // why.
            Assert.True((bool)answer["success"], (string)answer.SelectToken("error.message"));
            return answer["result"];
        }
    }
}

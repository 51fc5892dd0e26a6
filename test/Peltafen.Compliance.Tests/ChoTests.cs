/*
 * Runs the Cho application services against ChoStandIn, which answers from the Records JSON, so
 * reports and searches come from known data. Each test starts with ConfigureAsync: as the host
 * admin, it points both endpoint settings at ChoStandIn's address, sets the Default tenant's Cho
 * features with the given monthly maximum and overflow method, and returns a tenant admin token.
 * Report building runs in the background, so tests either poll with WaitAsync or pause before
 * reading results. Call and Error add the app services route, and Error returns the message field
 * of the fixture's Failure result.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The CheckOne and RiesgoOnLine stand-ins (stubs/ExternalServices) on a free loopback port,
    /// answering from the records written here.
    /// </summary>
    public sealed class ChoStandIn : ExternalStandIn
    {
        /// <summary>
        /// Two top-level sections, one per service. Each holds the users whose credentials
        /// ConfigureAsync sends, plus the data that service answers with. The informe under
        /// document 20111222 carries the PEP, address and nationality blocks read back by the
        /// report test, and the categorias define two bands: 0–9999 and 10000–49999.
        /// </summary>
        private const string Records = @"{
  ""checkone"": {
    ""users"": [ { ""email"": ""cho@test"", ""password"": ""cho-secret"", ""id"": 7 } ],
    ""informes"": [ {
      ""iddocumento"": ""20111222"", ""idtributaria"": ""20201112223"", ""nombre"": ""PEREZ JUAN CARLOS"",
      ""bloques"": {
        ""LDISASPEP_MNT"": { ""res"": 1, ""cantRes"": 1, ""info"": [ { ""fuente"": ""PEP"", ""fNoved"": ""2026-01-10"", ""precision"": ""1"", ""cargo"": ""Diputado"" } ] },
        ""LDISASDOM_MNT"": { ""res"": 1, ""cantRes"": 1, ""info"": [ { ""domic"": ""AV CORRIENTES 1234"", ""prov"": ""CABA"", ""pais"": ""ARGENTINA"" } ] },
        ""LDISASNAC_MNT"": { ""res"": 1, ""valorS"": ""ARGENTINA"" }
      } } ],
    ""categorias"": { ""cmi"": [
      { ""cmi"": ""BAJO"", ""categoria"": ""1"", ""minimo"": 0, ""maximo"": 9999 },
      { ""cmi"": ""MEDIO"", ""categoria"": ""2"", ""minimo"": 10000, ""maximo"": 49999 } ] }
  },
  ""riesgoonline"": {
    ""users"": [ { ""username"": ""rol"", ""password"": ""rol-secret"" } ],
    ""personas"": [
      { ""Cuit"": ""20201112223"", ""Nombre"": ""PEREZ JUAN CARLOS"", ""Documento"": ""20111222"", ""Pais"": ""ARGENTINA"" },
      { ""Cuit"": ""30712345678"", ""Nombre"": ""ACME SA"", ""Documento"": ""30712345678"", ""Pais"": ""ARGENTINA"" } ]
  }
}";

        /// <summary>
        /// Hands the "cho" name and Records to the ExternalStandIn base class.
        /// </summary>
        public ChoStandIn() : base("cho", Records)
        {
        }
    }

    /// <summary>
    /// The Cho jobs over HTTP: the host admin's CheckOne and RiesgoOnLine settings and the tenant's
    /// quota features, the tenant admin's look-ups (built by the report job), section lists, report
    /// download, categories, RiesgoOnLine search and requests, batch configurations and the monthly
    /// query quota. Dashboard, grid list, export and the batch launch's count run raw T-SQL (SQL
    /// Server only) and are not tried here.
    /// </summary>
    [Collection("Host")]
    public class ChoTests : IClassFixture<ChoStandIn>
    {
        private const string Api = "/api/services/app/";

        private readonly ComplianceHostFixture _host;
        /// <summary>
        /// Supplies Address, the base of both endpoint URLs set in ConfigureAsync.
        /// </summary>
        private readonly ChoStandIn _standIn;

        public ChoTests(ComplianceHostFixture host, ChoStandIn standIn)
        {
            _host = host;
            _standIn = standIn;
        }

        [Fact]
        public async Task A_person_in_the_records_gets_a_report_with_sections_and_pdf_and_one_not_in_them_gets_none()
        {
            // A maximum of 0 means there is no monthly limit, so the quota never refuses these
            // look-ups.
            var tenant = await ConfigureAsync(max: 0, stop: true);

            // Each build returns a look-up id at once. Document 20111222 is in Records and
            // 99999999 is not.
            var known = (long)(await Call(tenant, "ChoReport/BuildCheckOneReport", new { identificador = "20111222" }))["id"];
            var unknown = (long)(await Call(tenant, "ChoReport/BuildCheckOneReport", new { identificador = "99999999" }))["id"];

            // Polls Cho/Read until nombre is filled, which shows the background job has stored the
            // report.
            var read = await WaitAsync(async () => await Call(tenant, $"Cho/Read?id={known}", method: HttpMethod.Get), x => (string)x["nombre"] != null);
            Assert.Equal("ARGENTINA", (string)read["nacionalidad"]);
            Assert.Equal("Diputado", (string)(await Call(tenant, $"Cho/GetPEPList?id={known}", method: HttpMethod.Get))[0]["cargo"]);
            Assert.Equal("AV CORRIENTES 1234", (string)(await Call(tenant, $"Cho/GetDomiciliosList?id={known}", method: HttpMethod.Get))[0]["domicilio"]);

            var file = await Call(tenant, $"ChoReport/DownloadCheckOneReport?Id={known}", method: HttpMethod.Get);
            // The downloaded temp file must begin with the four-byte PDF header.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(await _host.DownloadTempFileAsync(file, tenant), 0, 4));
            Assert.Contains((await Call(tenant, "ChoReport/GetCheckOneHistory", new { maxResultCount = 50 }))["items"], x => (long)x["id"] == known);

            // The service answers the unknown identification with its error: the look-up keeps no
            // data and has no report to download.
            await Task.Delay(TimeSpan.FromSeconds(3));
            // After the fixed wait, nombre is still null, because the unknown look-up never fills
            // it and so cannot be polled for.
            Assert.Null((string)(await Call(tenant, $"Cho/Read?id={unknown}", method: HttpMethod.Get))["nombre"]);
            Assert.Equal($"The CheckOne report {unknown} was not found.", await Error(tenant, $"ChoReport/DownloadCheckOneReport?Id={unknown}", HttpMethod.Get));
            // An empty body fails the required identification check.
            Assert.Equal("The identification is required.", await Error(tenant, "ChoReport/BuildCheckOneReport", HttpMethod.Post, new { }));
        }

        [Fact]
        public async Task The_monthly_quota_refuses_look_ups_once_reached_unless_it_only_alerts_or_is_unlimited()
        {
            var tenant = await ConfigureAsync(max: 0, stop: true);
            // The queries already counted this month, which other tests also raise, so each limit
            // below is set relative to this value.
            var used = (int)(await Call(tenant, "ChoBatchEvaluation/GetAlertBatchEvaluationSuscription", method: HttpMethod.Get))["cantConsultas"];

            // A maximum of used+1 leaves room for one more look-up. For example, with used at 4
            // the maximum is 5, the next build reaches 5, and the alert then reports both exceeded
            // and stop, so the following build is refused.
            await ConfigureAsync(max: used + 1, stop: true);
            var alert = await Call(tenant, "ChoBatchEvaluation/GetAlertBatchEvaluationSuscription", method: HttpMethod.Get);
            // Before the maximum is reached, the stop flag is still off.
            Assert.False((bool)alert["stopProcess"]);
            await Call(tenant, "ChoReport/BuildCheckOneReport", new { identificador = "20111222" });

            alert = await Call(tenant, "ChoBatchEvaluation/GetAlertBatchEvaluationSuscription", method: HttpMethod.Get);
            Assert.True((bool)alert["maximoSuperado"]);
            Assert.True((bool)alert["stopProcess"]);
            Assert.Equal("The maximum of CheckOne queries a month has been reached.",
                await Error(tenant, "ChoReport/BuildCheckOneReport", HttpMethod.Post, new { identificador = "20111222" }));

            // With the alert method the look-up goes on; with no maximum (0) nothing is counted against.
            await ConfigureAsync(max: used + 1, stop: false);
            // With the alert method, stopProcess stays false even with the count at the maximum,
            // and the build is accepted.
            Assert.False((bool)(await Call(tenant, "ChoBatchEvaluation/GetAlertBatchEvaluationSuscription", method: HttpMethod.Get))["stopProcess"]);
            await Call(tenant, "ChoReport/BuildCheckOneReport", new { identificador = "20111222" });
            // Setting the maximum back to 0 clears both flags, as no maximum is counted against.
            await ConfigureAsync(max: 0, stop: true);
            alert = await Call(tenant, "ChoBatchEvaluation/GetAlertBatchEvaluationSuscription", method: HttpMethod.Get);
            Assert.False((bool)alert["maximoSuperado"]);
            Assert.False((bool)alert["stopProcess"]);
        }

        [Fact]
        public async Task RiesgoOnLine_finds_people_by_name_and_by_identification_and_categories_mark_the_one_asked()
        {
            var tenant = await ConfigureAsync(max: 0, stop: true);

            // One call matches by name and by identification. "juan perez" finds the stored name
            // with its words in a different order, and the identification finds the company; the
            // order of the two is asserted.
            var found = await Call(tenant, "ChoReport/SearchRiesgoOnLine", new { nombre = "juan perez", identificador = "30712345678" });
            Assert.Equal(new[] { "PEREZ JUAN CARLOS", "ACME SA" }, found.Select(x => (string)x["nombre"]));
            Assert.Empty(await Call(tenant, "ChoReport/SearchRiesgoOnLine", new { nombre = "nadie" }));
            // An empty body, with neither a name nor an identification, is refused.
            Assert.Equal("Enter a name or an identification to search.", await Error(tenant, "ChoReport/SearchRiesgoOnLine", HttpMethod.Post, new { }));

            // A value of 15000 falls in the 10000–49999 band of Records, so MEDIO is the only
            // entry marked sel.
            var cmi = await Call(tenant, "Cho/GetCMIList?valCMI=15000", method: HttpMethod.Get);
            Assert.Equal("MEDIO", (string)cmi.Single(x => (bool)x["sel"])["cmi"]);
        }

        [Fact]
        public async Task A_request_for_another_country_is_mailed_listed_and_completed_by_the_host()
        {
            var tenant = await ConfigureAsync(max: 0, stop: true);
            // Counts the .eml files in the fixture's mail folder before the request, so a new mail
            // shows up as a rise in the count.
            var mails = Directory.GetFiles(_host.MailFolder, "*.eml").Length;

            // The response lists the tenant's requests, and the new one is marked "Pendiente".
            var pending = await Call(tenant, "ChoReport/RequestOnLine", new { nombre = "GOMEZ MARIA ELENA", identificador = "30999888", paisOtros = "URUGUAY" });
            Assert.Contains(pending, x => (string)x["documento"] == "30999888" && (string)x["solicitud"] == "Pendiente");
            Assert.True(Directory.GetFiles(_host.MailFolder, "*.eml").Length > mails);
            // A name with no country is refused.
            Assert.Equal("Enter a name or an identification, and the country.",
                await Error(tenant, "ChoReport/RequestOnLine", HttpMethod.Post, new { nombre = "X" }));

            // A null tenancy name logs in outside any tenant.
            var host = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, null);
            // First rather than Single, so that earlier requests for the same document do not
            // break the look-up.
            var item = (await Call(host, "ChoReport/GetCheckOneHistoryHost", new { maxResultCount = 50, filter = "30999888" }))["items"].First();
            // The host's list and completion are refused to a tenant user.
            Assert.Contains("Cho.Host.Rpt_Other_Countries", await Error(tenant, "ChoReport/GetCheckOneHistoryHost", HttpMethod.Post, new { maxResultCount = 50 }));
            // Completion needs both the row id and its tenantId; the tenant's own attempt is
            // refused with a message naming the host permission.
            Assert.Contains("Cho.Host.Rpt_Other_Countries", await Error(tenant, $"ChoReport/CheckOneHistoryHostComplete?id={(long)item["id"]}&tenantid={(int)item["tenantId"]}", HttpMethod.Post));
            // Once the host completes the request, it no longer appears in the tenant's
            // other-countries list.
            await Call(host, $"ChoReport/CheckOneHistoryHostComplete?id={(long)item["id"]}&tenantid={(int)item["tenantId"]}");
            Assert.DoesNotContain(await Call(tenant, "ChoReport/GetCheckOneOtrosPaises"), x => (string)x["documento"] == "30999888");
        }

        [Fact]
        public async Task Batch_configurations_are_created_edited_deleted_recovered_and_linked_to_grids()
        {
            var tenant = await ConfigureAsync(max: 0, stop: true);

            var created = await Call(tenant, "ChoBatchEvaluation/CreateOrUpdateBatchControlConfig",
                new { name = "Customers", segmentName = "App.PeopleModule.Segments.AllCustomers", searchModifiedPeopleOnly = false });
            var id = (long)created["id"];
            // A repeated name is refused even with another segment, and a repeated segment and
            // option are refused even with another name.
            Assert.Equal("A batch evaluation with this name already exists.", await Error(tenant, "ChoBatchEvaluation/CreateOrUpdateBatchControlConfig", HttpMethod.Post,
                new { name = "Customers", segmentName = "App.PeopleModule.Segments.AllSuppliers" }));
            Assert.Equal("A batch evaluation of this segment with this option already exists.", await Error(tenant, "ChoBatchEvaluation/CreateOrUpdateBatchControlConfig", HttpMethod.Post,
                new { name = "Customers 2", segmentName = "App.PeopleModule.Segments.AllCustomers" }));
            await Call(tenant, "ChoBatchEvaluation/CreateOrUpdateBatchControlConfig",
                new { id, name = "All customers", segmentName = "App.PeopleModule.Segments.AllCustomers", searchModifiedPeopleOnly = false });
            // The details show the segment's display name, "All Customers", which differs in case
            // from the configuration's own name, "All customers".
            Assert.Equal("All Customers", (string)(await Call(tenant, $"ChoBatchEvaluation/GetBatchControlConfigForDetails?Id={id}", method: HttpMethod.Get))["segmentDisplayName"]);

            await Call(tenant, "ChoBatchEvaluation/DeleteBatchControlConfig", new { id });
            // The deleted configuration is still listed when deleted items are shown, and
            // recovering it makes it readable for edit again.
            Assert.Contains((await Call(tenant, "ChoBatchEvaluation/GetBatchControlConfigForUIList", new { showDeletedItems = true, maxResultCount = 50 }))["items"], x => (long)x["id"] == id);
            await Call(tenant, "ChoBatchEvaluation/RecoverBatchControlConfig", new { id });
            Assert.Equal("All customers", (string)(await Call(tenant, $"ChoBatchEvaluation/GetBatchControlConfigForEdit?Id={id}", method: HttpMethod.Get))["name"]);
            // Launching an id that does not exist is refused before any count runs.
            Assert.Equal("The batch evaluation was not found.", await Error(tenant, "ChoBatchEvaluation/LaunchBatchControlProcess", HttpMethod.Post, new { id = 987654 }));

            // The grid configuration, made under gridID "cho", is linked to the batch
            // configuration, and the link comes back as the single entry.
            var grid = (long)(await Call(tenant, "GridConfig/Create", new { gridID = "cho", gridConfigName = "Cho grid", shared = false }))["id"];
            await Call(tenant, "ChoBatchEvaluation/UpdateBatchControlConfigGrid", new { gridConfigId = grid, controlId = id, incluirBusquedasManuales = true });
            Assert.Equal(grid, (long)(await Call(tenant, $"ChoBatchEvaluation/GetConfigGridFromBatchControlConfig?controlId={id}", method: HttpMethod.Get)).Single()["gridConfigId"]);
            // The configuration was never launched, so it has no records.
            Assert.Equal(0, (int)(await Call(tenant, "ChoBatchEvaluation/GetBatchControlRecordsForUIList", new { controlId = id, maxResultCount = 10 }))["totalCount"]);
        }

        [Fact]
        public async Task Panel_style_is_kept_per_tenant_for_its_admin_and_host_settings_stay_with_the_host()
        {
            var tenant = await ConfigureAsync(max: 0, stop: true);

            // The tenant admin's panel style reads back, while the host settings call is refused
            // with a message naming the Cho.Host permission.
            await Call(tenant, "ChoTenantSettings/UpdatePanelStyleUserSetting", new { choPanelStyleSetting = "tenant-style" });
            Assert.Equal("tenant-style", (string)(await Call(tenant, "ChoTenantSettings/GetUserPanelStyleSettings", method: HttpMethod.Get))["choPanelStyleSetting"]);
            Assert.Contains("Cho.Host", await Error(tenant, "ChoHostSettings/GetAllSettings", HttpMethod.Get));
        }

        /// <summary>
        /// As the host admin: points CheckOne and RiesgoOnLine at the stand-in and sets the Default
        /// tenant's Cho features (the monthly maximum and what happens when it is reached). Returns
        /// the tenant admin's token.
        /// </summary>
        private async Task<string> ConfigureAsync(int max, bool stop)
        {
            var host = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, null);
            // Both base URIs share ChoStandIn's address and differ in path; the credentials match
            // the users in Records.
            await Call(host, "ChoHostSettings/UpdateAllSettings", new
            {
                checkOneEndpointSettings = new { baseUri = _standIn.Address + "/gw/checkone", userName = "cho@test", password = "cho-secret" },
                riesgoOnlineEndpointSettings = new { baseUri = _standIn.Address + "/gw/rol", userName = "rol", password = "rol-secret" },
                panelStyleSetting = new { choPanelStyleSetting = "default" }
            });
            // Features are set for tenant id 1. The stop flag picks the overflow method: stop
            // refuses look-ups at the maximum, and alert only reports it.
            await _host.SetFeaturesAsync(1, host, ("Cho", "true"), ("Cho.PlanSelected", "oro"), ("Cho.NSEEnabled", "false"), ("Cho.MaximumMonthQueriesCount", max.ToString()),
                ("Cho.SuscriptionOverflowMethodSelected", stop ? "Cho.StopSuscriptionOverflow" : "Cho.AlertSuscriptionOverflow"));
            // The returned token is the Default tenant admin's, logged in after the features
            // changed.
            return await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
        }

        /// <summary>
        /// Reads up to 60 times, one second apart, and returns the first result that passes done.
        /// Otherwise it returns the last result without failing, leaving callers' assertions to
        /// fail.
        /// </summary>
        private static async Task<JToken> WaitAsync(Func<Task<JToken>> read, Func<JToken, bool> done)
        {
            JToken last = null;
            for (var i = 0; i < 60; i++)
            {
                last = await read();
                if (done(last))
                {
                    return last;
                }

                await Task.Delay(1000);
            }

            return last;
        }

        /// <summary>
        /// Defaults to POST when no method is given and returns what Success extracts.
        /// </summary>
        private async Task<JToken> Call(string token, string service, object body = null, HttpMethod method = null) =>
            ComplianceHostFixture.Success(await _host.SendAsync(method ?? HttpMethod.Post, Api + service, body, token));

        /// <summary>
        /// The method is required here, and the message field of the failure body is returned.
        /// </summary>
        private async Task<string> Error(string token, string service, HttpMethod method, object body = null) =>
            (string)ComplianceHostFixture.Failure(await _host.SendAsync(method, Api + service, body, token))["message"];
    }
}

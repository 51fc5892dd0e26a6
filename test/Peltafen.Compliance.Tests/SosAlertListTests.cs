using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The Sos alert list (SosAlert/GetAlertsForList) and the alerts that can start their workflow
    /// (GetAlertsWithMissingWorkflowFromUserIntended), as the Default tenant's admin with Sos on.
    /// Alerts are rows inserted in the database, as only the SQL Server alert generation writes them.
    /// </summary>
    [Collection("Host")]
    public class SosAlertListTests
    {
        private const string Api = "/api/services/app/";
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private static string _token;
        private static int _tenantId;
        private static long _personId, _configId;

        private readonly ComplianceHostFixture _host;

        public SosAlertListTests(ComplianceHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task The_alert_list_filters_by_alert_data_sorts_and_pages_and_leaves_follow_up_alerts_out()
        {
            await SetUpAsync();
            var mark = Guid.NewGuid().ToString("N");
            var first = await InsertAlertAsync(mark + " uno");
            var second = await InsertAlertAsync(mark + " dos");
            await InsertAlertAsync(mark + " tres", originalId: first);

            var list = await Post("SosAlert/GetAlertsForList", new { alertData = mark, sorting = "AlertNo DESC", maxResultCount = 1 });
            Assert.Equal(2, (int)list["totalCount"]);
            Assert.Equal(second, (long)list["items"].Single()["id"]);
            Assert.Equal(mark + " dos", (string)list["items"][0]["alertData"]);
            list = await Post("SosAlert/GetAlertsForList", new { alertData = mark, sorting = "AlertNo DESC", maxResultCount = 1, skipCount = 1 });
            Assert.Equal(first, (long)list["items"].Single()["id"]);
        }

        [Fact]
        public async Task After_its_workflow_starts_an_alert_is_found_by_the_workflow_filters_and_lists_its_open_workflow()
        {
            await SetUpAsync();
            var mark = Guid.NewGuid().ToString("N");
            var alert = await InsertAlertAsync(mark);
            Assert.Empty((await Post("SosAlert/GetAlertsWithMissingWorkflowFromUserIntended", new { intendedAlerts = new[] { alert } })).Single()["currentSosRelevantStates"]);

            Assert.True((bool)(await Post("SosAlert/StartWorkflowOfAlert", new { id = alert }))["succeeded"]);
            var workflow = (string)(await _host.GetAsync($"{Api}SosAlert/GetAlert?Id={alert}", _token))["result"]["workflowInstanceId"];
            var intended = (await Post("SosAlert/GetAlertsWithMissingWorkflowFromUserIntended", new { intendedAlerts = new[] { alert } })).Single();
            Assert.Equal(workflow, (string)intended["workflowId"]);
            Assert.Equal(workflow, (string)intended["currentSosRelevantStates"].Single()["id"]);
            Assert.Equal("Incidencia", (string)intended["currentSosRelevantStates"].Single()["aggregatedName"]);

            var found = await Post("SosAlert/GetAlertsForList", new { alertData = mark, workflowStatusId = 0 });
            Assert.Equal(workflow, (string)found["items"].Single()["workflowId"]);
            Assert.Empty((await Post("SosAlert/GetAlertsForList", new { alertData = mark, workflowStatusId = 4 }))["items"]);
        }

        [Fact]
        public async Task Completed_alerts_are_the_treated_ones_and_pending_ones_are_neither_treated_nor_continued()
        {
            await SetUpAsync();
            var mark = Guid.NewGuid().ToString("N");
            var pending = await InsertAlertAsync(mark);
            var treated = await InsertAlertAsync(mark);
            await _host.ScalarAsync("update \"Sos\".\"Alert\" set \"TreatedOnUtc\" = now() where \"Id\" = @p returning 1", treated);
            var continued = await InsertAlertAsync(mark);
            await _host.ScalarAsync("update \"Sos\".\"Alert\" set \"WorkflowContinued\" = true where \"Id\" = @p returning 1", continued);

            Assert.Equal(new[] { treated }, Ids(await Post("SosAlert/GetAlertsForList", new { alertData = mark, isCompleted = true })));
            Assert.Equal(new[] { pending }, Ids(await Post("SosAlert/GetAlertsForList", new { alertData = mark, isCompleted = false })));
            Assert.Equal(3, (int)(await Post("SosAlert/GetAlertsForList", new { alertData = mark }))["totalCount"]);
        }

        private static long[] Ids(JToken list) => list["items"].Select(x => (long)x["id"]).ToArray();

        private async Task<long> InsertAlertAsync(string alertData, long? originalId = null)
        {
            var id = await _host.ScalarAsync("insert into \"Sos\".\"Alert\"(\"AlertNo\",\"TenantId\",\"AlertConfigurationId\",\"PersonId\",\"CreatedOnUtc\",\"ForcedClosure\",\"Noncompliance\",\"NoncomplianceAlert\",\"DisableQualificationChange\",\"Qualification\",\"OriginalSosAlertId\") " +
                "values ((select coalesce(max(\"AlertNo\"), 1000) + 1 from \"Sos\".\"Alert\"), @p, @p1, @p2, now(), false, false, false, false, 'Undefined', @p3) returning \"Id\"", _tenantId, _configId, _personId, (object)originalId ?? DBNull.Value);
            await _host.ScalarAsync("insert into \"Sos\".\"AlertClobData\"(\"AlertId\",\"TenantId\",\"Payload\") values (@p, @p1, @p2) returning \"AlertId\"", id, _tenantId, alertData);
            return id;
        }

        private async Task<JToken> Post(string service, object body, string token = null)
        {
            var answer = await _host.PostAsync(Api + service, body, token ?? _token);
            Assert.True((bool)answer["success"], answer.ToString());
            return answer["result"];
        }

        /// <summary>
        /// Once: Sos on for the tenant, a person, and an alert configuration with an approved
        /// one-step workflow.
        /// </summary>
        private async Task SetUpAsync()
        {
            await Gate.WaitAsync();
            try
            {
                if (_token != null)
                {
                    return;
                }

                var hostAdmin = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "");
                var token = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
                _tenantId = (int)(await _host.GetAsync("/AbpUserConfiguration/GetAll", token))["result"]["session"]["tenantId"];
                var request = new HttpRequestMessage(HttpMethod.Put, Api + "Tenant/UpdateTenantFeatures")
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new { id = _tenantId, featureValues = new[] { new { name = "Sos", value = "true" } } }), Encoding.UTF8, "application/json")
                };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", hostAdmin);
                Assert.True((await _host.CreateClient().SendAsync(request)).IsSuccessStatusCode);

                var idType = await _host.ScalarAsync("insert into \"People\".\"IdentificationType\"(\"Name\",\"TenantId\",\"IsDeleted\") values ('DNI Lista', @p, false) returning \"Id\"", _tenantId);
                _personId = await _host.ScalarAsync("insert into \"People\".\"Person\"(\"TenantId\",\"Identification\",\"IdentificationTypeId\",\"Name\",\"PersonType\",\"IsDeleted\",\"CreationTime\") values (@p, '30111222', @p1, 'Lista Sos', 0, false, now()) returning \"Id\"", _tenantId, idType);

                var unit = (long)(await Post("OrganizationUnit/CreateOrganizationUnit", new { displayName = "Lista " + Guid.NewGuid().ToString("N").Substring(0, 6) }, token))["id"];
                var workflow = (string)(await Post("Workflow/CreateOrUpdateWorkflow", new { name = "Lista " + Guid.NewGuid().ToString("N").Substring(0, 6) }, token))["id"];
                await Post("Workflow/AddOrganizationUnit", new { workflowId = workflow, organizationUnitId = unit }, token);
                await Post("Workflow/CreateOrUpdateStep", new { workflowId = workflow, name = "Analisis", ouTratamientoId = unit, daysToExpiration = 5, canBePosponed = true, assignOption = 0, jobPriority = 0 }, token);
                await Post("Workflow/ApproveWorkflow", new { workflowId = workflow }, token);
                var name = "Lista " + Guid.NewGuid().ToString("N").Substring(0, 6);
                await Post("SosParametrization/CreateOrUpdateAlertConfig", new
                {
                    name, workflowId = workflow, workflowMappingMode = 0, personSkipOption = 0, groupPersonInCases = false, daysToExpiration = 10, riskLevel = 3,
                    serializedRuleSet = "{}", isEnabled = true, ruleSet = new { ruleMatching = 0, rules = new object[0] },
                    auditoriaIncumplimiento = new { isActive = true, actionTime = 0, actionDays = 5, generateAlert = false }
                }, token);
                _configId = (long)(await Post("SosParametrization/GetAlertConfigForList", new { maxResultCount = 100, filter = name }, token))["items"].Single(x => (string)x["name"] == name)["id"];
                _token = token;
            }
            finally
            {
                Gate.Release();
            }
        }
    }
}

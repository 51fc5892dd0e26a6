/*
 * Drives the Sos alert criteria endpoints of a running host. Each test writes categories,
 * criteria, alerts and a customer straight into the database, then calls the HTTP API with the
 * tenant admin's token and checks the JSON it returns. The criteria's CriteriaExpression and
 * AlertingCustomerExpression columns hold SQL text. Every test first awaits SetUpAsync, which runs
 * SosTestSetup and inserts one customer only until a run succeeds. It keeps the token and ids in
 * static fields that all tests of the class share. Codes and names get Guid fragments and each
 * test works in a fresh category, so rows left by earlier runs in the same database don't change
 * its results.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The Sos alert criteria jobs (SosAlertApplicationService.TenantIntendedAlerts) over HTTP, as the Default
    /// tenant's admin with Sos on: the tenant's alert list, the alerts the criteria call for, their
    /// automatic start and the start of an alert's workflow for the responsible user. Criteria,
    /// alerts and the customer are rows inserted in the database, as nothing in the program writes
    /// criteria.
    /// </summary>
    [Collection("Host")]
    public class SosAlertCriteriaTests
    {
        private const string Api = "/api/services/app/SosAlert/";
        /// <summary>
        /// One permit: concurrent callers of SetUpAsync queue here, so the shared set-up runs for
        /// one caller at a time and later callers find it finished.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Also the set-up's done mark. SetUpAsync assigns it last, so a set-up that throws leaves
        /// it null and the next test runs the set-up again.
        /// </summary>
        private static string _token;
        private static int _tenantId;
        /// <summary>
        /// Static because xUnit builds a new instance of the class for each test; SetUpAsync fills
        /// them on its first successful run.
        /// </summary>
        private static long _adminId, _personId, _customerId, _configId, _unitId;

        private readonly ComplianceHostFixture _host;

        public SosAlertCriteriaTests(ComplianceHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task The_tenants_alert_list_filters_by_qualification_with_criteria_and_workflow_party()
        {
            await SetUpAsync();
            // Criteria that always holds, naming the set-up customer by its id written as a
            // literal customer expression.
            var criteria = await InsertCriteriaAsync(await CategoryAsync(), null, "true", _customerId.ToString());
            // The Unusual alert gets a workflow party whose customer is the set-up customer, so
            // its listing should carry that customer's identification.
            var unusual = await InsertAlertAsync(criteria, "Unusual", withParty: true);
            var undefined = await InsertAlertAsync(criteria, "Undefined");

            // The test expects the alert stored as Unusual to come back under AlertStatus=3 with
            // qualification 3, and the Undefined one to be left out. The page size of 1000 lets
            // every match fit in items.
            var list = await Get("GetListForTenant?AlertStatus=3&MaxResultCount=1000");
            Assert.All(list["items"], x => Assert.Equal(3, (int)x["qualification"]));
            // totalCount counts every match, so it equals the items count only while the page
            // holds all of them.
            Assert.Equal(list["items"].Count(), (int)list["totalCount"]);
            Assert.DoesNotContain(undefined, list["items"].Select(x => (long)x["id"]));
            var item = list["items"].Single(x => (long)x["id"] == unusual);
            Assert.Equal(await CodeAsync(criteria), (string)item["criteriaCode"]);
            // The identification given to the customer row that SetUpAsync inserts.
            Assert.Equal("40111222", (string)item["workflowParty"]["customerIdentification"]);
        }

        [Fact]
        public async Task Each_true_criteria_of_the_category_calls_for_an_alert_with_its_latest_alert_and_customer()
        {
            await SetUpAsync();
            // Two fresh categories, the second serving as the subcategory, so only this test's
            // criteria can match the filters below.
            var category = await CategoryAsync();
            var subcategory = await CategoryAsync();
            // The due criteria holds only while the set-up customer exists, and its customer
            // expression selects that customer's id. The test expects @TenantId to be bound, as
            // the result must come back as _customerId.
            var due = await InsertCriteriaAsync(category, subcategory, "EXISTS (SELECT 1 FROM \"People\".\"Customer\" WHERE \"Identification\" = '40111222')",
                "SELECT \"Id\" FROM \"People\".\"Customer\" WHERE \"TenantId\" = @TenantId AND \"Identification\" = '40111222'");
            // Never true, so it calls for no alert.
            await InsertCriteriaAsync(category, subcategory, "1 = 0", _customerId.ToString());
            // True but deprecated, and expected to be skipped.
            await InsertCriteriaAsync(category, subcategory, "true", _customerId.ToString(), deprecated: true);
            // True with no subcategory: outside the category-and-subcategory query, but counted in
            // the category-only query at the end.
            await InsertCriteriaAsync(category, null, "true", _customerId.ToString());
            // Two alerts for the due criteria. The intended alert must carry the one inserted
            // second, which has the higher id and AlertNo.
            await InsertAlertAsync(due, "Undefined");
            var latest = await InsertAlertAsync(due, "Undefined");

            var intended = (await Get($"GetIntendedAlertsForTenant?CategoryId={category}&SubcategoryId={subcategory}")).Single();
            Assert.Equal(latest, (long)intended["alert"]["id"]);
            Assert.Equal(await CodeAsync(due), (string)intended["alert"]["criteriaCode"]);
            Assert.Equal(_customerId, (long)intended["workflowPartyAlertAdd"]["customer"]["id"]);
            // The workflow party code starts with the customer id and the criteria id, e.g. 17/42/
            // for customer 17 and criteria 42.
            Assert.StartsWith($"{_customerId}/{due}/", (string)intended["workflowPartyAlertAdd"]["code"]);
            // By category alone, the due criteria and the one without subcategory qualify, giving
            // 2; the false and the deprecated criteria still don't.
            Assert.Equal(2, (await Get($"GetIntendedAlertsForTenant?CategoryId={category}")).Count());
        }

        [Fact]
        public async Task Started_intended_alerts_are_those_whose_customer_is_the_tenants()
        {
            await SetUpAsync();
            var category = await CategoryAsync();
            var known = await InsertCriteriaAsync(category, null, "true", _customerId.ToString());
            // Same category, with a customer id the test expects to match no customer of the
            // tenant, so only the known criteria's alert is started.
            await InsertCriteriaAsync(category, null, "true", "999999999");

            var started = (await Post("StartIntentedAlerts", new { categoryId = category })).Single();
            Assert.Equal(await CodeAsync(known), (string)started["alert"]["criteriaCode"]);
        }

        [Fact]
        public async Task The_alerts_workflow_starts_for_the_user_with_the_responsible_duty_once()
        {
            await SetUpAsync();
            var alert = await InsertAlertAsync(await InsertCriteriaAsync(await CategoryAsync(), null, "true", _customerId.ToString()), "Undefined");
            // The workflow is prepared for the tenant named in the query string.
            var url = $"PrepareAndStartWorkflowForPerson?tenantId={_tenantId}";
            // criteriaCode CR becomes the prefix of the workflow party code checked below.
            var body = new { alert = new { id = alert, criteriaCode = "CR" }, succeeded = true };
            // Before any user holds the responsible position, the call fails and its message names
            // that position.
            Assert.Contains("Zëvendës drejtori", await Error(url, body));

            // Creates the position with exactly the name the error asked for.
            var position = (long)(await _host.PostAsync("/api/services/app/OrganizationUnit/CreateOrUpdateUserPosition", new { name = "Zëvendës drejtori" }, _token))["result"]["id"];
            // Puts the admin in that position in the set-up's unit, the unit whose step treats the
            // configuration's workflow. returning 1 gives ScalarAsync a value to read.
            await _host.ScalarAsync("insert into \"OrganizationUnitUserPosition\"(\"OrganizationUnitId\",\"UserId\",\"PositionId\") values (@p, @p1, @p2) returning 1", _unitId, _adminId, position);
            await Post(url, body);
            // The alert now has a workflow instance, and its party belongs to the admin with a
            // code starting with CR/.
            Assert.Equal(_adminId, await _host.ScalarAsync("select p.\"UserId\" from \"Sos\".\"Alert\" a join \"Sos\".\"AlertWorkflowParty\" p on p.\"Id\" = a.\"WorkflowPartyId\" where a.\"Id\" = @p and a.\"WorkflowInstanceId\" is not null and p.\"Code\" like 'CR/%'", alert));
            // A second call for the same alert is refused.
            Assert.Contains("already has a workflow", await Error(url, body));
        }

        [Fact]
        public async Task A_criteria_whose_customer_expression_yields_no_customer_stops_the_listing()
        {
            await SetUpAsync();
            var category = await CategoryAsync();
            // A customer expression that matches no row.
            var criteria = await InsertCriteriaAsync(category, null, "true", "SELECT \"Id\" FROM \"People\".\"Customer\" WHERE \"Identification\" = 'nadie'");

            // Read without the Get helper, so the failed answer can be inspected.
            var answer = await _host.GetAsync($"{Api}GetIntendedAlertsForTenant?CategoryId={category}", _token);
            Assert.False((bool)answer["success"]);
            // The error message names the offending criteria as (#code).
            Assert.Contains($"(#{await CodeAsync(criteria)})", (string)answer["error"]["message"]);
        }

        private Task<long> CategoryAsync() =>
            _host.ScalarAsync("insert into \"Sos\".\"AlertCriteriaCategory\"(\"TenantId\",\"Name\") values (@p, @p1) returning \"Id\"", _tenantId, "Cat " + Guid.NewGuid().ToString("N").Substring(0, 6));

        /// <summary>
        /// Inserts criteria with a random CR- code. A null subcategory is sent as DBNull.Value so
        /// the column is stored as NULL.
        /// </summary>
        private Task<long> InsertCriteriaAsync(long category, long? subcategory, string expression, string customerExpression, bool deprecated = false) =>
            _host.ScalarAsync("insert into \"Sos\".\"AlertCriteria\"(\"TenantId\",\"Code\",\"IsDeprecated\",\"CategoryCriteriaId\",\"SubcategoryCriteriaId\",\"CriteriaExpression\",\"AlertingCustomerExpression\") " +
                "values (@p, @p1, @p2, @p3, @p4, @p5, @p6) returning \"Id\"", _tenantId, "CR-" + Guid.NewGuid().ToString("N").Substring(0, 8), deprecated, category, (object)subcategory ?? DBNull.Value, expression, customerExpression);

        /// <summary>
        /// Reads the criteria's text code over its own connection to the configured Default
        /// database.
        /// </summary>
        private async Task<string> CodeAsync(long criteria)
        {
            await using var connection = new NpgsqlConnection(_host.Services.GetRequiredService<IConfiguration>()["ConnectionStrings:Default"]);
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand("select \"Code\" from \"Sos\".\"AlertCriteria\" where \"Id\" = @p", connection);
            command.Parameters.AddWithValue("p", criteria);
            return (string)await command.ExecuteScalarAsync();
        }

        /// <summary>
        /// Inserts an alert for the set-up person and configuration, due to the given criteria.
        /// withParty first adds a workflow party for the set-up customer.
        /// </summary>
        private async Task<long> InsertAlertAsync(long criteria, string qualification, bool withParty = false)
        {
            object party = withParty
                ? await _host.ScalarAsync("insert into \"Sos\".\"AlertWorkflowParty\"(\"TenantId\",\"Code\",\"CustomerId\") values (@p, 'seed', @p1) returning \"Id\"", _tenantId, _customerId)
                : DBNull.Value;
            // AlertNo is the table's highest plus one, starting at 1001 on an empty table.
            var id = await _host.ScalarAsync("insert into \"Sos\".\"Alert\"(\"AlertNo\",\"TenantId\",\"AlertConfigurationId\",\"PersonId\",\"CreatedOnUtc\",\"ForcedClosure\",\"Noncompliance\",\"NoncomplianceAlert\",\"DisableQualificationChange\",\"Qualification\",\"DueCriteriaId\",\"WorkflowPartyId\") " +
                "values ((select coalesce(max(\"AlertNo\"), 1000) + 1 from \"Sos\".\"Alert\"), @p, @p1, @p2, now(), false, false, false, false, @p3, @p4, @p5) returning \"Id\"", _tenantId, _configId, _personId, qualification, criteria, party);
            // Each inserted alert gets its AlertClobData row alongside it; returning AlertId gives
            // ScalarAsync a value.
            await _host.ScalarAsync("insert into \"Sos\".\"AlertClobData\"(\"AlertId\",\"TenantId\") values (@p, @p1) returning \"AlertId\"", id, _tenantId);
            return id;
        }

        /// <summary>
        /// Get and Post unwrap a successful answer; Error returns the failure's message.
        /// </summary>
        private async Task<JToken> Get(string method) => ComplianceHostFixture.Success(await _host.GetAsync(Api + method, _token));

        private async Task<JToken> Post(string method, object body, string token = null) => ComplianceHostFixture.Success(await _host.PostAsync(Api + method, body, token ?? _token));

        private async Task<string> Error(string method, object body) => (string)ComplianceHostFixture.Failure(await _host.PostAsync(Api + method, body, _token))["message"];

        /// <summary>
        /// Once: Sos on for the tenant, a person who is a customer, and an alert configuration with
        /// an approved one-step workflow of a unit.
        /// </summary>
        private async Task SetUpAsync()
        {
            await Gate.WaitAsync();
            try
            {
                // Already done by an earlier test.
                if (_token != null)
                {
                    return;
                }

                // Admin token, tenant, a person identified as 40111222, a unit and an alert
                // configuration.
                var setup = await SosTestSetup.RunAsync(_host, "Criterios", "40111222");
                (_tenantId, _adminId, _personId, _unitId, _configId) = (setup.TenantId, setup.AdminId, setup.PersonId, setup.UnitId, setup.ConfigId);
                // A customer for that person with the same identification, the value the tests
                // look for.
                _customerId = await _host.ScalarAsync("insert into \"People\".\"Customer\"(\"TenantId\",\"PersonId\",\"Identification\",\"EsPep\",\"RetentionAgent\",\"IsDeleted\",\"CreationTime\") values (@p, @p1, '40111222', false, false, false, now()) returning \"Id\"", _tenantId, _personId);
                // Set last, marking the set-up done.
                _token = setup.Token;
            }
            finally
            {
                // Released in finally, so a failed set-up doesn't block the other tests.
                Gate.Release();
            }
        }
    }
}

/*
 * Tests the Sos alert list, the check for alerts that can start their workflow, workflow start and
 * forced closure over HTTP, against a shared host fixture. Each test inserts its own alerts
 * straight into the Postgres tables with a fresh random mark as payload, then filters the list by
 * that mark so rows from other tests never count. SetUpAsync runs the shared Sos setup once per
 * test run, behind a static semaphore, and keeps the token and ids in static fields. The Get and
 * Post helpers unwrap a successful response and send the shared token unless another is given.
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
    /// The Sos alert lists (SosAlert/GetAlertsForList, GetAllAlerts), the alerts that can start their
    /// workflow (GetAlertsWithMissingWorkflowFromUserIntended) and their closure by force, as the
    /// Default tenant's admin with Sos on.
    /// Alerts are rows inserted in the database, as only the SQL Server alert generation writes them.
    /// </summary>
    [Collection("Host")]
    public class SosAlertListTests
    {
        /// <summary>
        /// Static, so the values outlive the per-test instances that xUnit creates and are filled
        /// only once by SetUpAsync.
        /// </summary>
        private const string Api = "/api/services/app/";
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private static string _token;
        private static int _tenantId;
        private static long _personId, _configId;

        private readonly ComplianceHostFixture _host;

        public SosAlertListTests(ComplianceHostFixture host)
        {
            // The fixture comes from the "Host" collection, so all tests in that collection share
            // one host and one database.
            _host = host;
        }

        [Fact]
        public async Task The_alert_list_filters_by_alert_data_sorts_and_pages_and_leaves_follow_up_alerts_out()
        {
            await SetUpAsync();
            // Thirty-two hex digits, used as payload and as the alertData filter, so the list only
            // matches this test's rows.
            var mark = Guid.NewGuid().ToString("N");
            var first = await InsertAlertAsync(mark + " uno");
            var second = await InsertAlertAsync(mark + " dos");
            // A follow-up alert points at the first one through OriginalSosAlertId; the total of 2
            // below shows such alerts are left out of the list.
            await InsertAlertAsync(mark + " tres", originalId: first);

            // AlertNo grows with each insert, so sorting it descending puts the second alert on
            // the one-row first page and the first alert on the page after skipping one.
            var list = await Post("SosAlert/GetAlertsForList", new { alertData = mark, sorting = "AlertNo DESC", maxResultCount = 1 });
            Assert.Equal(2, (int)list["totalCount"]);
            Assert.Equal(second, (long)list["items"].Single()["id"]);
            Assert.Equal(mark + " dos", (string)list["items"][0]["alertData"]);
            list = await Post("SosAlert/GetAlertsForList", new { alertData = mark, sorting = "AlertNo DESC", maxResultCount = 1, skipCount = 1 });
            Assert.Equal(first, (long)list["items"].Single()["id"]);
            // flaggedAlerts narrows the marked alerts to the ids given, here just the first one.
            list = await Post("SosAlert/GetAlertsForList", new { alertData = mark, flaggedAlerts = new[] { first } });
            Assert.Equal((1, first), ((int)list["totalCount"], (long)list["items"].Single()["id"]));
        }

        [Fact]
        public async Task After_its_workflow_starts_an_alert_is_found_by_the_workflow_filters_and_lists_its_open_workflow()
        {
            await SetUpAsync();
            var mark = Guid.NewGuid().ToString("N");
            var alert = await InsertAlertAsync(mark);
            // Before any workflow exists, the alert comes back with an empty list of relevant
            // states.
            Assert.Empty((await Post("SosAlert/GetAlertsWithMissingWorkflowFromUserIntended", new { intendedAlerts = new[] { alert } })).Single()["currentSosRelevantStates"]);

            var started = await Post("SosAlert/StartWorkflowOfAlert", new { id = alert });
            Assert.True((bool)started["succeeded"]);
            // GetAsync returns the raw envelope, so the alert is read from "result" here and not
            // through the Get helper.
            var workflow = (string)(await _host.GetAsync($"{Api}SosAlert/GetAlert?Id={alert}", _token))["result"]["workflowInstanceId"];
            Assert.Equal(workflow, (string)started["alert"]["workflowInstanceId"]);
            var intended = (await Post("SosAlert/GetAlertsWithMissingWorkflowFromUserIntended", new { intendedAlerts = new[] { alert } })).Single();
            Assert.Equal(workflow, (string)intended["workflowId"]);
            Assert.Equal(workflow, (string)intended["currentSosRelevantStates"].Single()["id"]);
            Assert.Equal("Incidencia", (string)intended["currentSosRelevantStates"].Single()["aggregatedName"]);

            // Once its workflow is started, the alert is found with workflowStatusId 0 and not
            // with 4.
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
            // The update ends in "returning 1" so that it produces a scalar result.
            await _host.ScalarAsync("update \"Sos\".\"Alert\" set \"TreatedOnUtc\" = now() where \"Id\" = @p returning 1", treated);
            var continued = await InsertAlertAsync(mark);
            await _host.ScalarAsync("update \"Sos\".\"Alert\" set \"WorkflowContinued\" = true where \"Id\" = @p returning 1", continued);

            // Of the three marked alerts, only the one with TreatedOnUtc set counts as completed.
            // The one with WorkflowContinued counts as neither completed nor pending, yet all
            // three show when isCompleted is not given.
            Assert.Equal(new[] { treated }, Ids(await Post("SosAlert/GetAlertsForList", new { alertData = mark, isCompleted = true })));
            Assert.Equal(new[] { pending }, Ids(await Post("SosAlert/GetAlertsForList", new { alertData = mark, isCompleted = false })));
            Assert.Equal(3, (int)(await Post("SosAlert/GetAlertsForList", new { alertData = mark }))["totalCount"]);
        }

        [Fact]
        public async Task The_alert_list_finds_an_alert_by_its_persons_document_number_and_type()
        {
            await SetUpAsync();
            var mark = Guid.NewGuid().ToString("N");
            var alert = await InsertAlertAsync(mark);

            // The document number is the one SetUpAsync passes to the shared setup for the person
            // every alert is inserted with.
            Assert.Equal(new[] { alert }, Ids(await Post("SosAlert/GetAlertsForList", new { alertData = mark, documentNumber = "30111222", typeOfPersonId = 0 })));
            Assert.Empty(Ids(await Post("SosAlert/GetAlertsForList", new { alertData = mark, typeOfPersonId = 1 })));
        }

        [Fact]
        public async Task The_workflow_state_and_responsible_minimums_keep_the_alerts_above_them()
        {
            await SetUpAsync();
            var mark = Guid.NewGuid().ToString("N");
            var alert = await InsertAlertAsync(mark);
            await Post("SosAlert/StartWorkflowOfAlert", new { id = alert });
            var admin = (long)(await _host.SessionAsync(_token))["userId"];
            // Puts the alert's workflow jobs in progress and assigns them to the admin, so the two
            // minimum filters below have a state and a user to compare against.
            await _host.ScalarAsync("update \"Workflows\".\"Job\" set \"State\" = 'InProgress', \"AssignedUserId\" = @p1 where \"InstanceId\" = (select \"WorkflowInstanceId\" from \"Sos\".\"Alert\" where \"Id\" = @p) returning 1", alert, admin);

            Assert.Equal(new[] { alert }, Ids(await Post("SosAlert/GetAlertsForList", new { alertData = mark, minWorkflowState = 1 })));
            Assert.Empty(Ids(await Post("SosAlert/GetAlertsForList", new { alertData = mark, minWorkflowState = 3 })));
            // A minimum one below the admin's user id still keeps the alert. For example, with
            // admin id 2, a minimum of 1 lets it through.
            Assert.Equal(new[] { alert }, Ids(await Post("SosAlert/GetAlertsForList", new { alertData = mark, minWorkflowResponsibleId = admin - 1 })));
        }

        [Fact]
        public async Task A_postponed_job_keeps_its_comment_when_the_alert_is_closed_by_force()
        {
            await SetUpAsync();
            var alert = await InsertAlertAsync(Guid.NewGuid().ToString("N"));
            var workflow = (string)(await Post("SosAlert/StartWorkflowOfAlert", new { id = alert }))["alert"]["workflowInstanceId"];
            var job = (string)(await Get($"Workflow/GetWorkflowFile?id={workflow}"))["jobs"].Single()["id"];
            // The job is postponed with a comment before the closure. The assertions below show
            // that the closure adds a second job holding the reason and leaves the postponed job's
            // comment as it was.
            await Post("Workflow/Pospone", new { jobId = job, posponeTo = DateTime.Today.AddDays(3), comment = "Call back on Monday" });

            await Post("SosAlert/ForceAlertsClosure", new { alertIds = new[] { alert }, forceClosureReason = "Closed by compliance" });
            var jobs = (await Get($"Workflow/GetWorkflowFile?id={workflow}"))["jobs"];
            Assert.Equal("Call back on Monday", (string)jobs.Single(x => (string)x["id"] == job)["comment"]);
            Assert.Equal("Closed by compliance", (string)jobs.Single(x => (string)x["id"] != job)["comment"]);
        }

        [Fact]
        public async Task All_alerts_between_two_dates_given_in_reverse_order_take_both_whole_days()
        {
            await SetUpAsync();
            var alert = await InsertAlertAsync(Guid.NewGuid().ToString("N"));
            // Moves the alert to noon of the day that is later passed as From. To is the day
            // before, so the list must handle reversed bounds and cover whole days.
            await _host.ScalarAsync("update \"Sos\".\"Alert\" set \"CreatedOnUtc\" = '2026-03-10 12:00' where \"Id\" = @p returning 1", alert);

            var list = await Get("SosAlert/GetAllAlerts?From=2026-03-10&To=2026-03-09&MaxResultCount=100");
            Assert.Contains(alert, list["alerts"]["items"].Select(x => (long)x["id"]));
        }

        /// <summary>
        /// Reads the ids of a list page's items in the order the service returned them.
        /// </summary>
        private static long[] Ids(JToken list) => list["items"].Select(x => (long)x["id"]).ToArray();

        private async Task<long> InsertAlertAsync(string alertData, long? originalId = null)
        {
            // AlertNo is one above the highest in the table, or 1001 if it is empty. A null
            // originalId is sent as DBNull, so the alert has no original and counts as a main
            // alert, not a follow-up.
            var id = await _host.ScalarAsync("insert into \"Sos\".\"Alert\"(\"AlertNo\",\"TenantId\",\"AlertConfigurationId\",\"PersonId\",\"CreatedOnUtc\",\"ForcedClosure\",\"Noncompliance\",\"NoncomplianceAlert\",\"DisableQualificationChange\",\"Qualification\",\"OriginalSosAlertId\") " +
                "values ((select coalesce(max(\"AlertNo\"), 1000) + 1 from \"Sos\".\"Alert\"), @p, @p1, @p2, now(), false, false, false, false, 'Undefined', @p3) returning \"Id\"", _tenantId, _configId, _personId, (object)originalId ?? DBNull.Value);
            // The payload row carries the text that the alertData filter searches, keyed by the
            // alert id that was just returned.
            await _host.ScalarAsync("insert into \"Sos\".\"AlertClobData\"(\"AlertId\",\"TenantId\",\"Payload\") values (@p, @p1, @p2) returning \"AlertId\"", id, _tenantId, alertData);
            return id;
        }

        private async Task<JToken> Get(string service) => ComplianceHostFixture.Success(await _host.GetAsync(Api + service, _token));

        /// <summary>
        /// With no token given, the call goes out as the shared admin of the Sos setup.
        /// </summary>
        private async Task<JToken> Post(string service, object body, string token = null) => ComplianceHostFixture.Success(await _host.PostAsync(Api + service, body, token ?? _token));

        /// <summary>
        /// Once: Sos on for the tenant, a person, and an alert configuration with an approved
        /// one-step workflow.
        /// </summary>
        private async Task SetUpAsync()
        {
            // One caller at a time checks and fills the static fields, so the setup runs once and
            // later callers return at the null check. The token is assigned last, so a non-null
            // token means the tenant, person and configuration ids are already set.
            await Gate.WaitAsync();
            try
            {
                if (_token != null)
                {
                    return;
                }

                // Returns the admin token and the ids that every alert insert uses. "30111222"
                // becomes the person's document number that the list test searches for.
                var setup = await SosTestSetup.RunAsync(_host, "Lista", "30111222");
                (_tenantId, _personId, _configId) = (setup.TenantId, setup.PersonId, setup.ConfigId);
                _token = setup.Token;
            }
            finally
            {
                // Released in finally, so a failing setup does not block every test that waits
                // after it.
                Gate.Release();
            }
        }
    }
}

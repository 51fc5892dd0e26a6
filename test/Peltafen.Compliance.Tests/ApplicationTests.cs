/*
 * Runs the application services end to end through the shared host fixture: each test logs in for
 * a token, sends JSON to a service under the app route, and asserts on the unwrapped result or on
 * the error text. Call and Error add the route prefix to every request. Call returns what the
 * fixture's Success extracts, and Error returns what FailureText extracts. Most tenant-side tests
 * share one tenant that TenantAdminAsync creates on first use; its id and tenancy name sit in
 * static fields behind a one-permit semaphore, so the first caller creates the tenant and later
 * callers reuse it. The notification and maintenance tests also read the fixture's services
 * directly to check what the requests left behind.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Abp;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peltafen.Compliance.Maintenance;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The main application's base jobs (Peltafen.Compliance.Application) over HTTP: tenants as the host admin, then as the
    /// admin of a tenant created here the descriptives, companies, countries with provinces,
    /// organization units, data settings and grid settings; the host's look-ups and settings, the
    /// maintenance job and the internal notification API.
    /// </summary>
    [Collection("Host")]
    public class ApplicationTests
    {
        /// <summary>
        /// Route prefix that Call and Error join to every service path, so each test names only
        /// "Service/Method".
        /// </summary>
        private const string Api = "/api/services/app/";
        /// <summary>
        /// Password given to the admin of every tenant created here; logins into those tenants use
        /// it, while logins into the Default tenant use the fixture's AdminPassword.
        /// </summary>
        private const string TenantPassword = "Acme-123qwe";
        /// <summary>
        /// One-permit semaphore around the check-and-create in TenantAdminAsync. Being static, it
        /// covers every instance xUnit builds, one per test.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Id of the shared tenant, set once alongside _tenancyName. It stays 0 until the first
        /// TenantAdminAsync call, so tests that read it directly call TenantAdminAsync first.
        /// </summary>
        private static int _tenantId;
        /// <summary>
        /// Null until the shared tenant exists; TenantAdminAsync checks it for null to decide
        /// whether to create the tenant.
        /// </summary>
        private static string _tenancyName;

        /// <summary>
        /// Shared fixture of the "Host" collection: login, sending, features, mail and the service
        /// provider.
        /// </summary>
        private readonly ComplianceHostFixture _host;

        public ApplicationTests(ComplianceHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task Host_admin_creates_lists_edits_and_deletes_a_tenant_whose_admin_logs_in()
        {
            var host = await HostAdminAsync();
            // Eight hex digits of a fresh GUID keep the tenancy name unique, so the filtered
            // GetTenants below matches only this tenant, which Single enforces.
            var name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await Call(host, HttpMethod.Post, "Tenant/CreateTenant", NewTenant(name));

            var tenants = await Call(host, HttpMethod.Get, $"Tenant/GetTenants?Filter={name}&Sorting=Id&MaxResultCount=10");
            // Single throws if the filter matched none or several rows, so the int cast only ever
            // reads the created tenant's id.
            var id = (int)tenants["items"].Single()["id"];
            // A successful admin login with TenantPassword shows that CreateTenant also created
            // the admin user from NewTenant's fields.
            Assert.NotNull(await _host.LogInAsync("admin", TenantPassword, name));

            // The same tenancy name is sent back, so only the display name changes.
            await Call(host, HttpMethod.Put, "Tenant/UpdateTenant", new { id, tenancyName = name, name = "Renamed", isActive = true });
            Assert.Equal("Renamed", (string)(await Call(host, HttpMethod.Get, $"Tenant/GetTenantForEdit?Id={id}"))["name"]);
            // Only the success of the unlock call is checked; nothing reads the lock state
            // afterwards.
            await Call(host, HttpMethod.Post, "Tenant/UnlockTenantAdmin", new { id });

            // After the delete, the same filtered query must return an empty items array.
            await Call(host, HttpMethod.Delete, $"Tenant/DeleteTenant?Id={id}");
            Assert.Empty((await Call(host, HttpMethod.Get, $"Tenant/GetTenants?Filter={name}&Sorting=Id&MaxResultCount=10"))["items"]);
        }

        [Fact]
        public async Task Host_admin_creates_and_renames_a_tenant_template()
        {
            var host = await HostAdminAsync();
            var name = "tpl" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The template's admin email is built from its tenancy name, in the same way NewTenant
            // builds it for tenants.
            await Call(host, HttpMethod.Post, "Tenant/CreateTenantTemplate", new { tenancyName = name, name = "Plantilla", adminEmailAddress = name + "@acme.test", adminPassword = TenantPassword });
            // Templates are listed without a filter, so the one made here is picked by its tenancy
            // name.
            var template = (await Call(host, HttpMethod.Get, "Tenant/GetTenantsTemplates"))["items"].Single(x => (string)x["tenancyName"] == name);
            Assert.True((bool)template["isTemplate"]);

            // UpdateTenantTemplate takes both arguments in the query string and no body; the space
            // in the new name is escaped as %20.
            await Call(host, HttpMethod.Put, $"Tenant/UpdateTenantTemplate?name=Plantilla%20base&templateId={template["id"]}");
            Assert.Equal("Plantilla base", (string)(await Call(host, HttpMethod.Get, $"Tenant/GetTenantForEdit?Id={template["id"]}"))["name"]);
        }

        [Fact]
        public async Task Descriptive_tables_follow_the_tenants_features()
        {
            var tenant = await TenantAdminAsync();
            // The shared tenant starts with People visible and RiesgoOperativo hidden; the
            // enabling step below depends on that starting state.
            Assert.Contains(await Call(tenant, HttpMethod.Get, "Commons/GetDescriptiveTables"), x => (string)x["name"] == "People");
            Assert.DoesNotContain(await Call(tenant, HttpMethod.Get, "Commons/GetDescriptiveTables"), x => (string)x["name"] == "RiesgoOperativo");

            var host = await HostAdminAsync();
            // Reads the host-side feature list of the shared tenant to confirm that People is
            // among the features that can be set.
            var features = await Call(host, HttpMethod.Get, $"Tenant/GetTenantFeaturesForEdit?Id={_tenantId}");
            Assert.Contains(features["features"], x => (string)x["name"] == "People");
            await _host.EnableFeaturesAsync(_tenantId, host, "RiesgoOperativo");
            // The reset runs in finally, so RiesgoOperativo is switched off again even if the
            // assertion fails, and the other tests on this tenant still see it hidden.
            try
            {
                Assert.Contains(await Call(tenant, HttpMethod.Get, "Commons/GetDescriptiveTables"), x => (string)x["name"] == "RiesgoOperativo");
            }
            finally
            {
                await Call(host, HttpMethod.Post, "Tenant/ResetTenantSpecificFeatures", new { id = _tenantId });
            }
        }

        [Fact]
        public async Task Descriptives_are_created_listed_edited_deleted_and_recovered()
        {
            var tenant = await TenantAdminAsync();
            // Partition key naming the descriptive table that every value in this test belongs to.
            var key = "People.EstadoCivil";
            // Without an id, CreateOrUpdateDescriptive creates a row. The returned id is kept so
            // this same row can be updated, deleted and recovered.
            var soltero = (long)(await Call(tenant, HttpMethod.Post, "Commons/CreateOrUpdateDescriptive", new { partitionKey = key, description = "Soltero", riskLevel = 1 }))["id"];
            await Call(tenant, HttpMethod.Post, "Commons/CreateOrUpdateDescriptive", new { partitionKey = key, description = "Casado", riskLevel = 1 });
            // Passing the id makes the call an update: "Soltero" with riskLevel 1 becomes
            // "Soltera" with riskLevel 2.
            await Call(tenant, HttpMethod.Post, "Commons/CreateOrUpdateDescriptive", new { id = soltero, partitionKey = key, description = "Soltera", riskLevel = 2 });
            // Descriptions sorts alphabetically, so the expected arrays are given in sorted order
            // whatever order the server uses.
            Assert.Equal(new[] { "Casado", "Soltera" }, await Descriptions(tenant, key, deleted: false));
            Assert.Equal(2, (int)(await Call(tenant, HttpMethod.Get, $"Commons/GetDescriptivesForSelect?partitionKey={key}")).Single(x => (long)x["id"] == soltero)["riskLevel"]);

            // After the delete the row leaves the normal list but appears when deleted items are
            // shown; RecoverDeletedDescriptive puts it back.
            await Call(tenant, HttpMethod.Post, "Commons/DeleteDescriptive", new { id = soltero });
            Assert.Equal(new[] { "Casado" }, await Descriptions(tenant, key, deleted: false));
            Assert.Equal(new[] { "Soltera" }, await Descriptions(tenant, key, deleted: true));
            await Call(tenant, HttpMethod.Post, "Commons/RecoverDeletedDescriptive", new { id = soltero });
            Assert.Equal(new[] { "Casado", "Soltera" }, await Descriptions(tenant, key, deleted: false));

            // "Casado" already exists under this key, so creating it again is refused. The empty
            // description fails validation, which is checked with Contains because the error text
            // can hold more than that sentence.
            Assert.Equal("A value with this description already exists in the table.",
                await Error(tenant, "Commons/CreateOrUpdateDescriptive", new { partitionKey = key, description = "Casado", riskLevel = 1 }));
            Assert.Contains("The Description field is required.",
                await Error(tenant, "Commons/CreateOrUpdateDescriptive", new { partitionKey = key, description = "", riskLevel = 1 }));
        }

        [Fact]
        public async Task Companies_and_countries_with_provinces_are_kept_per_tenant()
        {
            var tenant = await TenantAdminAsync();
            // Company ids are read as int, while country and province ids below are read as long.
            var empresa = (int)(await Call(tenant, HttpMethod.Post, "Commons/CreateOrUpdateEmpresa", new { name = "Acme Norte" }))["id"];
            await Call(tenant, HttpMethod.Post, "Commons/CreateOrUpdateEmpresa", new { id = empresa, name = "Acme Norte SA" });
            Assert.Equal("Acme Norte SA", (string)(await Call(tenant, HttpMethod.Get, $"Commons/GetEmpresaForEdit?Id={empresa}"))["name"]);
            // Delete and recover are checked through the select list, from which the company
            // disappears and to which it returns.
            await Call(tenant, HttpMethod.Post, "Commons/DeleteEmpresa", new { id = empresa });
            Assert.DoesNotContain(await Call(tenant, HttpMethod.Get, "Commons/GetEmpresasForSelect"), x => (int)x["id"] == empresa);
            await Call(tenant, HttpMethod.Post, "Commons/RecoverDeletedEmpresa", new { id = empresa });
            Assert.Contains(await Call(tenant, HttpMethod.Get, "Commons/GetEmpresasForSelect"), x => (int)x["id"] == empresa);
            Assert.Contains("The Name field is required.", await Error(tenant, "Commons/CreateOrUpdateEmpresa", new { name = "" }));

            await Call(tenant, HttpMethod.Post, "Commons/CreateOrUpdatePais", new { name = "Argentina", swift = "AR", riskLevel = 1 });
            // GetPaisesForList is a POST with paging in the body; the country is picked by name to
            // get its id.
            var pais = (long)(await Call(tenant, HttpMethod.Post, "Commons/GetPaisesForList", new { sorting = "Name", maxResultCount = 10 }))["items"].Single(x => (string)x["name"] == "Argentina")["id"];
            await Call(tenant, HttpMethod.Post, "Commons/CreateOrUpdateProvincia", new { paisId = pais, name = "Cordoba", riskLevel = 1 });
            await Call(tenant, HttpMethod.Post, "Commons/CreateOrUpdateProvincia", new { paisId = pais, name = "Mendoza", riskLevel = 2 });
            // Sorting by Name gives Cordoba, then Mendoza, which is the order asserted next.
            var provincias = await Call(tenant, HttpMethod.Post, "Commons/GetProvinciasForList", new { paisId = pais, sorting = "Name", maxResultCount = 10 });
            Assert.Equal(new[] { "Cordoba", "Mendoza" }, provincias["items"].Select(x => (string)x["name"]));
            Assert.Equal("AR", (string)(await Call(tenant, HttpMethod.Get, "Commons/GetPaisesForSelect")).Single(x => (long)x["id"] == pais)["swift"]);
            // Every listed province carries the id of the country created above.
            Assert.All(provincias["items"], x => Assert.Equal(pais, (long)x["paisId"]));
            Assert.Equal("A province with this name already exists in the country.",
                await Error(tenant, "Commons/CreateOrUpdateProvincia", new { paisId = pais, name = "Cordoba", riskLevel = 1 }));

            // Another tenant sees none of them.
            var other = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
            Assert.DoesNotContain(await Call(other, HttpMethod.Get, "Commons/GetEmpresasForSelect"), x => (string)x["name"] == "Acme Norte SA");
        }

        [Fact]
        public async Task Organization_units_take_members_with_positions_and_keep_the_company_level_at_the_root()
        {
            var tenant = await TenantAdminAsync();
            // A root unit and a child under it; the child takes the members, and the root later
            // takes the level.
            var root = (long)(await Call(tenant, HttpMethod.Post, "OrganizationUnit/CreateOrganizationUnit", new { displayName = "Direccion" }))["id"];
            var child = (long)(await Call(tenant, HttpMethod.Post, "OrganizationUnit/CreateOrganizationUnit", new { displayName = "Cumplimiento", parentId = root }))["id"];
            // Creates the level that the checks below treat as the company level, with erasable
            // set to true.
            var level = (long)(await Call(tenant, HttpMethod.Post, "OrganizationUnit/CreateOrUpdateLevel", new { name = "Empresa", erasable = true }))["id"];
            var position = (long)(await Call(tenant, HttpMethod.Post, "OrganizationUnit/CreateOrUpdateUserPosition", new { name = "Oficial" }))["id"];
            // Single requires exactly one user who can be added to the child unit; that user's id
            // is used as the member and the leader.
            var adminId = (long)(await Call(tenant, HttpMethod.Post, "OrganizationUnit/FindUsers", new { organizationUnitId = child, maxResultCount = 10 }))["items"].Single()["value"];

            // userIds and positions are parallel arrays, so the admin joins the child unit with
            // the "Oficial" position.
            await Call(tenant, HttpMethod.Post, "OrganizationUnit/AddUsersToOrganizationUnit", new { userIds = new[] { adminId }, positions = new[] { position }, organizationUnitId = child });
            var members = await Call(tenant, HttpMethod.Get, $"OrganizationUnit/GetOrganizationUnitUsers?OrganizationUnitId={child}&PositionId={position}&MaxResultCount=10");
            Assert.Equal("Oficial", (string)members["items"].Single()["position"]["name"]);
            // Without a position in the request the member still shows the one held in the unit.
            Assert.Equal("Oficial", (string)(await Call(tenant, HttpMethod.Get, $"OrganizationUnit/GetOrganizationUnitUsers?OrganizationUnitId={child}&MaxResultCount=10"))["items"].Single()["position"]["name"]);

            // A unit of the company level must be a root of the tree.
            Assert.Equal("A unit of the company level must be a root of the tree.",
                await Error(tenant, "OrganizationUnit/UpdateOrganizationUnitDetails", new { organizationUnitId = child, levelId = level }, HttpMethod.Put));
            // Giving the level to the root unit is accepted, together with a description and the
            // admin as leader.
            await Call(tenant, HttpMethod.Put, "OrganizationUnit/UpdateOrganizationUnitDetails", new { organizationUnitId = root, levelId = level, description = "Casa", leader_UserId = adminId });
            var details = await Call(tenant, HttpMethod.Get, $"OrganizationUnit/GetOrganizationUnitDetails?OrganizationUnitId={root}");
            // Checks the level name and the description together as one tuple.
            Assert.Equal(("Empresa", "Casa"), ((string)details["level"]["name"], (string)details["description"]));
            // A level with an empty name is refused with a message of its own, not the framework's
            // field validation text.
            Assert.Equal("The name is required.", await Error(tenant, "OrganizationUnit/CreateOrUpdateLevel", new { name = "" }));

            // Removing the admin leaves the child unit with no members; the child is then deleted
            // and no longer listed.
            await Call(tenant, HttpMethod.Delete, $"OrganizationUnit/RemoveUserFromOrganizationUnit?UserId={adminId}&OrganizationUnitId={child}");
            Assert.Empty((await Call(tenant, HttpMethod.Get, $"OrganizationUnit/GetOrganizationUnitUsers?OrganizationUnitId={child}&MaxResultCount=10"))["items"]);
            await Call(tenant, HttpMethod.Delete, $"OrganizationUnit/DeleteOrganizationUnit?Id={child}");
            Assert.DoesNotContain((await Call(tenant, HttpMethod.Get, "OrganizationUnit/GetOrganizationUnits"))["items"], x => (long)x["id"] == child);
        }

        [Fact]
        public async Task Data_and_host_settings_are_read_and_changed()
        {
            var tenant = await TenantAdminAsync();
            // The new tenant reads "10" before any change, and the setting goes back and forth as
            // a string.
            Assert.Equal("10", (string)(await Call(tenant, HttpMethod.Get, "DataSettings/GetSettings"))["maxInputFileErrors"]);
            await Call(tenant, HttpMethod.Post, "DataSettings/UpdateSettings", new { maxInputFileErrors = "25" });
            Assert.Equal("25", (string)(await Call(tenant, HttpMethod.Get, "DataSettings/GetSettings"))["maxInputFileErrors"]);

            var host = await HostAdminAsync();
            // Host settings are posted as nested module objects with only two fields filled; both
            // must read back unchanged.
            await Call(host, HttpMethod.Post, "HostAppSettings/UpdateSettings", new { agentModule = new { logDirectory = "/var/log/agent" }, dataModule = new { importServiceSourceRootDirectory = "/srv/in" }, zohoEditor = new { } });
            var settings = await Call(host, HttpMethod.Get, "HostAppSettings/GetSettings");
            Assert.Equal("/var/log/agent", (string)settings["agentModule"]["logDirectory"]);
            Assert.Equal("/srv/in", (string)settings["dataModule"]["importServiceSourceRootDirectory"]);
        }

        [Fact]
        public async Task Grid_settings_are_owned_shared_duplicated_and_kept_from_other_tenants()
        {
            var tenant = await TenantAdminAsync();
            // Creates an unshared configuration for grid "people", owned by the shared tenant's
            // admin.
            var id = (long)(await Call(tenant, HttpMethod.Post, "GridConfig/Create", new { gridID = "people", gridConfigName = "Mine", shared = false }))["id"];
            await Call(tenant, HttpMethod.Put, "GridConfig/Update", new { id, gridID = "people", gridConfigName = "Mine 2", shared = true });
            // Duplicate takes the id in the query string and returns the new row: it keeps the
            // updated name but is unshared, although its source was made shared.
            var copy = await Call(tenant, HttpMethod.Post, $"GridConfig/Duplicate?id={id}");
            Assert.Equal("Mine 2", (string)copy["gridConfigName"]);
            Assert.False((bool)copy["shared"]);
            var other = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
            // Another tenant's admin makes a shared configuration on the same grid id. The owner's
            // list must still hold its own configuration, and totalCount must equal the number of
            // items returned.
            await Call(other, HttpMethod.Post, "GridConfig/Create", new { gridID = "people", gridConfigName = "Theirs", shared = true });
            var list = await Call(tenant, HttpMethod.Get, "GridConfig/GetUserConfigs?GridID=people&Sorting=GridConfigName&MaxResultCount=10");
            Assert.Contains(list["items"], x => (long)x["id"] == id);
            Assert.Equal(list["items"].Count(), (int)list["totalCount"]);

            // The other tenant can neither read nor delete the configuration; both calls give the
            // same not-found message as an id that does not exist.
            Assert.Equal("The grid setting was not found.", await Error(other, $"GridConfig/Read?id={id}", null, HttpMethod.Get));
            Assert.Equal("The grid setting was not found.", await Error(other, $"GridConfig/Delete?id={id}", null, HttpMethod.Delete));

            // Once its copy is deleted, the owner gets the not-found message for that copy as
            // well.
            await Call(tenant, HttpMethod.Delete, $"GridConfig/Delete?id={(long)copy["id"]}");
            Assert.Equal("The grid setting was not found.", await Error(tenant, $"GridConfig/Read?id={(long)copy["id"]}", null, HttpMethod.Get));
        }

        [Fact]
        public async Task Host_look_ups_give_the_regulation_parameters_of_a_type()
        {
            var host = await HostAdminAsync();
            await Call(host, HttpMethod.Post, "Parametrization/CreateCountry", new { name = "Uruguay" });
            // The country is looked up by its name filter; Single assumes only one country matches
            // "Uruguay".
            var country = (long)(await Call(host, HttpMethod.Get, "Parametrization/GetCountries?Filter=Uruguay"))["items"].Single()["id"];
            await Call(host, HttpMethod.Post, "Parametrization/CreateState", new { name = "Montevideo", countryId = country });
            // The lower-case fragment "monte" is expected to match "Montevideo" within the
            // country.
            Assert.Single((await Call(host, HttpMethod.Get, $"Parametrization/GetStates?Filter=monte&CountryId={country}"))["items"]);

            // The type and both parameters share the parameterName "IvaCondition".
            // GetIvaConditionNames returns the parameters' names as plain strings, in the order
            // asserted.
            await Call(host, HttpMethod.Post, "Parametrization/CreateType", new { name = "IvaCondition", parameterName = "IvaCondition", countryId = country });
            await Call(host, HttpMethod.Post, "Parametrization/CreateParameter", new { name = "Exento", parameterName = "IvaCondition", countryId = country });
            await Call(host, HttpMethod.Post, "Parametrization/CreateParameter", new { name = "Inscripto", parameterName = "IvaCondition", countryId = country });
            Assert.Equal(new[] { "Exento", "Inscripto" }, (await Call(host, HttpMethod.Get, "Parametrization/GetIvaConditionNames"))["items"].Select(x => (string)x));
            // With an empty filter, every IvaCondition item must belong to the country created
            // here.
            Assert.All((await Call(host, HttpMethod.Get, "Parametrization/GetIvaCondition?Filter="))["items"], x => Assert.Equal(country, (long)x["countryId"]));
        }

        [Fact]
        public async Task Stats_webhooks_and_tasks_answer_the_tenant_or_refuse_unknown_ids()
        {
            var tenant = await TenantAdminAsync();
            Assert.Contains((await Call(tenant, HttpMethod.Get, "Auditing/GetAuditingStatsServiceNames"))["services"], x => (string)x["serviceName"] == "SecurityAuditingStatsService");
            var stats = await Call(tenant, HttpMethod.Get, "Auditing/GetAuditingStats?serviceName=SecurityAuditingStatsService");
            // The shared tenant's security stats report "1" under "Active users".
            Assert.Equal("1", (string)stats["stats"][0]["items"].Single(x => (string)x["caption"] == "Active users")["value"]);

            // An unknown webhook event id gives the framework's missing-entity error, which is
            // checked by its prefix only.
            Assert.StartsWith("There is no entity WebhookEvent", await Error(await HostAdminAsync(), $"WebhookEvent/Get?id={Guid.NewGuid()}", null, HttpMethod.Get));
            // The text id "nope" matches no task, and the request is answered with the task
            // message.
            Assert.Equal("The task was not found.", await Error(tenant, "Agent/RequestJobCancellation?Id=nope", null, HttpMethod.Get));
        }

        [Fact]
        public async Task Segments_and_rule_sets_offer_what_the_registered_services_provide()
        {
            var tenant = await TenantAdminAsync();
            Assert.Contains(await Call(tenant, HttpMethod.Get, "Segment/GetSegmentOptions"), x => (string)x["name"] == "App.PeopleModule.Segments.AllCustomers");

            // Every data set returned carries the requested service name, and an unknown name
            // yields an empty result.
            var dataSets = await Call(tenant, HttpMethod.Post, "RuleSetBuilder/GetDataSets", new { segmentedInfoServiceNames = new[] { "PersonSegmentedInfoService" } });
            Assert.NotEmpty(dataSets);
            Assert.All(dataSets, x => Assert.Equal("PersonSegmentedInfoService", (string)x["serviceName"]));
            Assert.Empty(await Call(tenant, HttpMethod.Post, "RuleSetBuilder/GetDataSets", new { segmentedInfoServiceNames = new[] { "Unknown" } }));
        }

        [Fact]
        public async Task The_internal_notification_api_publishes_to_the_users_and_refuses_a_notification_without_users()
        {
            // The internal notification route is called with the fixture's plain client and no
            // login token.
            var client = _host.CreateClient();
            // An empty userIds array is refused with 400, and the JSON body's message names the
            // missing field.
            var refused = await client.PostAsync("/api/internals/notifications/v1/SendWorkerNotifications",
                new StringContent(JsonConvert.SerializeObject(new { tenantId = 0, userIds = new long[0], message = "x" }), Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("Missing UserIds.", (string)JObject.Parse(await refused.Content.ReadAsStringAsync())["message"]);

            // The accepted request addresses user 1 with tenantId 0 and a notification name.
            var sent = await client.PostAsync("/api/internals/notifications/v1/SendWorkerNotifications",
                new StringContent(JsonConvert.SerializeObject(new { tenantId = 0, userIds = new[] { 1L }, notificationName = "Notification.BackgroundJob", message = "done" }), Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, sent.StatusCode);

            // The result is read straight from the user notification manager for user 1 with a
            // null tenant id.
            var notifications = await _host.Services.GetRequiredService<IUserNotificationManager>()
                .GetUserNotificationsAsync(new UserIdentifier(null, 1));
            // The notification's data is cast to MessageNotificationData to compare the message
            // text.
            Assert.Contains(notifications, x => x.Notification.NotificationName == "Notification.BackgroundJob" && ((MessageNotificationData)x.Notification.Data).Message == "done");
        }

        [Fact]
        public async Task A_maintenance_request_is_recorded_and_run_by_the_background_job()
        {
            // Ensures the shared tenant exists, so _tenantId holds its id.
            await TenantAdminAsync();
            var host = await HostAdminAsync();
            // A tenant id that does not exist is refused before anything is recorded.
            Assert.Equal("Suscriptor: 999999 no encontrado.",
                await Error(host, "Maintenance/ExecuteMaintenanceProcessForTenant", new { tenantId = 999999, processIdentifier = "Sys.Reset.PeopleStore" }));
            await Call(host, HttpMethod.Post, "Maintenance/ExecuteMaintenanceProcessForTenant", new { tenantId = _tenantId, processIdentifier = "Unknown.Process", reason = "test" });

            // An identifier no reset knows completes without touching anything.
            var state = Agent.ProcessState.Pending;
            // Polls once a second for up to 60 tries and stops as soon as this tenant's history
            // row for the identifier reports Completed.
            for (var i = 0; i < 60 && state != Agent.ProcessState.Completed; i++)
            {
                await Task.Delay(1000);
                // Each poll opens its own unit of work for the repository read and completes it
                // before the next delay.
                using var uow = _host.Services.GetRequiredService<IUnitOfWorkManager>().Begin();
                var history = await _host.Services.GetRequiredService<IRepository<MaintenanceHistory, long>>()
                    .FirstOrDefaultAsync(x => x.TenantId == _tenantId && x.ProcessIdentifier == "Unknown.Process");
                state = history.ProcessState;
                await uow.CompleteAsync();
            }

            // If 60 polls pass without completion, state holds the last value read and this
            // assertion fails.
            Assert.Equal(Agent.ProcessState.Completed, state);
        }

        /// <summary>
        /// CreateTenant body shared by the tenant test and TenantAdminAsync; the admin's email
        /// comes from the tenancy name and the password is TenantPassword.
        /// </summary>
        private object NewTenant(string name) => new
        {
            tenancyName = name,
            name = name,
            adminName = "Ana",
            adminSurname = "Perez",
            adminEmailAddress = name + "@acme.test",
            adminPassword = TenantPassword,
            isActive = true
        };

        /// <summary>
        /// Lists a key's descriptives, either the live ones or the deleted ones, and returns their
        /// descriptions sorted. The result is read as an array, and only the first 10 rows are
        /// asked for.
        /// </summary>
        private async Task<string[]> Descriptions(string token, string key, bool deleted)
        {
            var list = await Call(token, HttpMethod.Post, "Commons/GetDescriptivesForList", new { partitionKey = key, showDeletedItems = deleted, maxResultCount = 10 });
            return list.Select(x => (string)x["description"]).OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// An empty tenancy name logs the admin in outside any tenant.
        /// </summary>
        private Task<string> HostAdminAsync() => _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "");

        /// <summary>
        /// Logs in as the admin of the tenant these tests create once.
        /// </summary>
        private async Task<string> TenantAdminAsync()
        {
            // The gate is held only across the check and the creation; the login at the end runs
            // after the release, so concurrent callers do not queue behind each other's logins.
            await Gate.WaitAsync();
            try
            {
                if (_tenancyName == null)
                {
                    // A six-hex-digit GUID slice keeps the tenancy name unique across runs against
                    // the same database.
                    var name = "acme" + Guid.NewGuid().ToString("N").Substring(0, 6);
                    var host = await HostAdminAsync();
                    await Call(host, HttpMethod.Post, "Tenant/CreateTenant", NewTenant(name));
                    var tenants = await Call(host, HttpMethod.Get, $"Tenant/GetTenants?Filter={name}&Sorting=Id&MaxResultCount=10");
                    // _tenantId is set before _tenancyName, so once the name is non-null the id is
                    // already in place.
                    _tenantId = (int)tenants["items"].Single()["id"];
                    _tenancyName = name;
                }
            }
            finally
            {
                Gate.Release();
            }

            // Every call logs in again and returns a new token.
            return await _host.LogInAsync("admin", TenantPassword, _tenancyName);
        }

        /// <summary>
        /// Sends the request with an optional body and returns whatever Success extracts from the
        /// response.
        /// </summary>
        private async Task<JToken> Call(string token, HttpMethod method, string service, object body = null) =>
            ComplianceHostFixture.Success(await _host.SendAsync(method, Api + service, body, token));

        /// <summary>
        /// Defaults to POST when no method is given and returns the failure text extracted by
        /// FailureText.
        /// </summary>
        private async Task<string> Error(string token, string service, object body, HttpMethod method = null) =>
            ComplianceHostFixture.FailureText(await _host.SendAsync(method ?? HttpMethod.Post, Api + service, body, token));
    }
}

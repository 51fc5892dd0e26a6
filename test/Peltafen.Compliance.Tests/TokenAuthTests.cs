using System.Threading.Tasks;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// Classes in the "Host" collection share one ComplianceHostFixture, so users and tenants
    /// created by other tests in the collection are visible here.
    /// </summary>
    [Collection("Host")]
    public class TokenAuthTests
    {
        private readonly ComplianceHostFixture _host;

        public TokenAuthTests(ComplianceHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task Seeded_tenant_admin_logs_in_and_the_token_carries_the_user()
        {
            var token = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
            Assert.False(string.IsNullOrEmpty(token));

            var configuration = await _host.GetAsync("/AbpUserConfiguration/GetAll", token);
            var session = configuration["result"]["session"];
            // A missing or null value casts to null here, so this asserts that the token resolves
            // to a user.
            Assert.NotNull((long?)session["userId"]);
            Assert.NotNull((int?)session["tenantId"]);
        }

        [Fact]
        public async Task Host_admin_logs_in_without_a_tenant()
        {
            // A null tenancy name logs in as the host admin rather than the Default tenant's
            // admin.
            var token = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, null);

            var session = (await _host.GetAsync("/AbpUserConfiguration/GetAll", token))["result"]["session"];
            Assert.NotNull((long?)session["userId"]);
            // Host users belong to no tenant, so the session's tenantId is null.
            Assert.Null((int?)session["tenantId"]);
        }

        [Theory]
        [InlineData("admin", "wrong", "Default", "InvalidPassword")]
        [InlineData("nobody", ComplianceHostFixture.AdminPassword, "Default", "InvalidUserNameOrEmailAddress")]
        [InlineData("admin", ComplianceHostFixture.AdminPassword, "NoSuchTenant", "InvalidTenancyName")]
        public async Task Log_in_is_refused_with_the_reason(string userName, string password, string tenancyName, string reason)
        {
            // This posts directly rather than through LogInAsync so that the refusal body can be
            // inspected.
            var answer = await _host.PostAsync("/api/TokenAuth/Authenticate", new { userNameOrEmailAddress = userName, password, tenancyName });
            Assert.False((bool)answer["success"]);
            // The reason code is read from error.details, not from the error message.
            Assert.Equal(reason, (string)answer["error"]["details"]);
        }

        [Fact]
        public async Task A_tenant_no_log_in_can_name_and_links_to_missing_units_or_users_are_refused()
        {
            // Creating tenants needs the host admin, not the tenant admin.
            var host = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, null);
            var answer = await _host.PostAsync("/api/services/app/Tenant/CreateTenant", new { tenancyName = "", name = "Nadie", adminEmailAddress = "nadie@acme.test", adminPassword = "Nadie-123", isActive = true }, host);
            Assert.Contains("tenancy name", ComplianceHostFixture.FailureText(answer));

            var tenant = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
            var userId = (long)(await _host.SessionAsync(tenant))["userId"];
            // The unit id 999999 is expected not to exist, while the role and user ids are real,
            // so only the unit lookup can fail.
            answer = await _host.PostAsync("/api/services/app/OrganizationUnit/AddRolesToOrganizationUnit", new { organizationUnitId = 999999, roleIds = new[] { 2 } }, tenant);
            Assert.Contains("OrganizationUnit with id = 999999", ComplianceHostFixture.FailureText(answer));
            answer = await _host.PostAsync("/api/services/app/OrganizationUnit/AddUsersToOrganizationUnit", new { organizationUnitId = 999999, userIds = new[] { userId }, positions = new[] { 1 } }, tenant);
            Assert.Contains("OrganizationUnit with id = 999999", ComplianceHostFixture.FailureText(answer));
        }
    }
}

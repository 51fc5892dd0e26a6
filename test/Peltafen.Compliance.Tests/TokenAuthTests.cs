using System.Threading.Tasks;
using Xunit;

namespace Peltafen.Compliance.Tests
{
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
            Assert.NotNull((long?)session["userId"]);
            Assert.NotNull((int?)session["tenantId"]);
        }

        [Fact]
        public async Task Wrong_password_is_refused()
        {
            var answer = await _host.PostAsync("/api/TokenAuth/Authenticate", new { userNameOrEmailAddress = "admin", password = "wrong", tenancyName = "Default" });
            Assert.False((bool)answer["success"]);
            Assert.Equal("InvalidPassword", (string)answer["error"]["details"]);
        }
    }
}

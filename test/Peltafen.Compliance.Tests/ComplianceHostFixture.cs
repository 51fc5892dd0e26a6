using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Peltafen.Compliance.Web.Startup;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// Starts the real host once for the test run, on a PostgreSQL database of its own that is
    /// created by the host's start and dropped at the end.
    /// </summary>
    public class ComplianceHostFixture : WebApplicationFactory<Startup>, IAsyncLifetime
    {
        public const string AdminPassword = "Test-123qwe";

        private readonly string _databaseName = "compliance_test_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        private string ServerConnectionString => "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

        /// <summary>
        /// The mail stand-in (stubs/MailServer) the host sends its mail to; each message it takes
        /// is kept as an .eml file in <see cref="MailFolder"/>.
        /// </summary>
        public MailServer.SmtpMailServer Mail { get; } = StartMailServer();

        public string MailFolder => Mail.Directory;

        private static MailServer.SmtpMailServer StartMailServer()
        {
            var server = new MailServer.SmtpMailServer(0, System.IO.Path.Combine(System.IO.Path.GetTempPath(), "compliance_test_mail_" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            server.Start();
            return server;
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseContentRoot(AppContext.BaseDirectory);
            builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:Default"] = ServerConnectionString + ";Database=" + _databaseName,
                ["Seed:HostAdminPassword"] = AdminPassword,
                ["Seed:TenantAdminPassword"] = AdminPassword,
                ["SettingDefaults:Abp.Net.Mail.Smtp.Port"] = Mail.Port.ToString()
            }));
        }

        public async Task<JObject> PostAsync(string url, object body, string token = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            return await SendAsync(request, token);
        }

        public async Task<JObject> GetAsync(string url, string token = null)
        {
            return await SendAsync(new HttpRequestMessage(HttpMethod.Get, url), token);
        }

        /// <summary>
        /// Runs one statement with @p, @p1, ... bound to the values, and returns its first value.
        /// </summary>
        public async Task<long> ScalarAsync(string sql, params object[] values)
        {
            await using var connection = new NpgsqlConnection(Services.GetRequiredService<IConfiguration>()["ConnectionStrings:Default"]);
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue(i == 0 ? "p" : "p" + i, values[i]);
            }

            return Convert.ToInt64(await command.ExecuteScalarAsync());
        }

        public async Task<string> LogInAsync(string userName, string password, string tenancyName)
        {
            var answer = await PostAsync("/api/TokenAuth/Authenticate", new { userNameOrEmailAddress = userName, password, tenancyName });
            return (string)answer["result"]["accessToken"];
        }

        private async Task<JObject> SendAsync(HttpRequestMessage request, string token)
        {
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            var response = await CreateClient().SendAsync(request);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        public Task InitializeAsync()
        {
            return Task.CompletedTask;
        }

        async Task IAsyncLifetime.DisposeAsync()
        {
            await base.DisposeAsync();
            Mail.Dispose();
            NpgsqlConnection.ClearAllPools();
            await using var connection = new NpgsqlConnection(ServerConnectionString);
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand("DROP DATABASE IF EXISTS \"" + _databaseName + "\" WITH (FORCE)", connection);
            await command.ExecuteNonQueryAsync();
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<ComplianceHostFixture>
    {
    }
}

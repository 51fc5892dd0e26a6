using System;
using System.Collections.Generic;
using System.Linq;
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

        /// <summary>Posts the body as JSON (a null one as JSON's null).</summary>
        public Task<JObject> PostAsync(string url, object body, string token = null) => SendAsync(HttpMethod.Post, url, body ?? JValue.CreateNull(), token);

        public Task<JObject> GetAsync(string url, string token = null) => SendAsync(HttpMethod.Get, url, null, token);

        /// <summary>
        /// Sends the request (the body, when there is one, as JSON), with the token as bearer when
        /// given, and returns the answer.
        /// </summary>
        public async Task<JObject> SendAsync(HttpMethod method, string url, object body, string token = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            var response = await CreateClient().SendAsync(request);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>The answer's result; fails unless the answer is a success.</summary>
        public static JToken Success(JObject answer)
        {
            Assert.True((bool)answer["success"], answer.ToString());
            return answer["result"];
        }

        /// <summary>The answer's error; fails if the answer is a success.</summary>
        public static JToken Failure(JObject answer)
        {
            Assert.False((bool)answer["success"], answer.ToString());
            return answer["error"];
        }

        /// <summary>The answer's error details when it is a validation error, else its message; fails if the answer is a success.</summary>
        public static string FailureText(JObject answer)
        {
            var error = Failure(answer);
            return error["validationErrors"]?.Type == JTokenType.Array ? (string)error["details"] : (string)error["message"];
        }

        /// <summary>The session (tenantId, userId) of the token's user.</summary>
        public async Task<JToken> SessionAsync(string token) => (await GetAsync("/AbpUserConfiguration/GetAll", token))["result"]["session"];

        public async Task<int> TenantIdAsync(string token) => (int)(await SessionAsync(token))["tenantId"];

        /// <summary>As the host admin (hostToken): sets the tenant's features to the values given; fails unless that succeeds.</summary>
        public async Task SetFeaturesAsync(int tenantId, string hostToken, params (string name, string value)[] features) =>
            Success(await SendAsync(HttpMethod.Put, "/api/services/app/Tenant/UpdateTenantFeatures", new { id = tenantId, featureValues = features.Select(x => new { x.name, x.value }) }, hostToken));

        /// <summary>As the host admin (hostToken): turns the named features on for the tenant.</summary>
        public Task EnableFeaturesAsync(int tenantId, string hostToken, params string[] names) =>
            SetFeaturesAsync(tenantId, hostToken, names.Select(x => (x, "true")).ToArray());

        /// <summary>Downloads a file the host keeps as a temporary file (a FileDto); fails unless it is served.</summary>
        public async Task<byte[]> DownloadTempFileAsync(JToken file, string token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/File/DownloadTempFile?fileName=" + Uri.EscapeDataString((string)file["fileName"])
                + "&fileType=" + Uri.EscapeDataString((string)file["fileType"]) + "&fileToken=" + (string)file["fileToken"]);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await CreateClient().SendAsync(request);
            Assert.True(response.IsSuccessStatusCode, response.StatusCode.ToString());
            return await response.Content.ReadAsByteArrayAsync();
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

/*
 * Runs the Ldi Evaluate endpoint end to end against the in-process host, with an LdiStandIn
 * fixture supplying the addresses of the search backends. Each test first calls SetUpAsync, which
 * sets up the host source, the Ldi settings, the tenant features and a search configuration. That
 * setup runs at most once per run, guarded by a static semaphore and flag, and returns a tenant
 * admin token. Evaluate insists on HTTP 200, so errors must arrive in the JSON body, and Call
 * prefixes the application service route. Both go through Send, which builds the request by hand
 * on the host's server and parses the reply as a JSON object.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The Ldi API's Evaluate (POST /api/ldi/Evaluate): persons searched in a configuration's
    /// sources and stored as evaluations, and the errors it answers in its body.
    /// </summary>
    [Collection("Host")]
    public class LdiApiEvaluateTests : IClassFixture<LdiStandIn>
    {
        /// <summary>
        /// Route prefix for application services; Call prepends it, while Evaluate passes its own
        /// absolute path to Send.
        /// </summary>
        private const string Api = "/api/services/app/";
        /// <summary>
        /// Static, so every instance xUnit creates (one per test) shares it; a count of one lets
        /// only one SetUpAsync seed at a time.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set only after the search configuration is saved; if any setup step throws, it stays
        /// false and the next test runs the whole setup again.
        /// </summary>
        private static bool _ready;

        /// <summary>
        /// Not listed as an IClassFixture, so xUnit supplies it from the "Host" collection, shared
        /// with the other classes in that collection.
        /// </summary>
        private readonly ComplianceHostFixture _host;
        /// <summary>
        /// One instance is shared by both tests of this class; its Address is the base of every
        /// backend URI written into the Ldi settings.
        /// </summary>
        private readonly LdiStandIn _standIn;

        public LdiApiEvaluateTests(ComplianceHostFixture host, LdiStandIn standIn)
        {
            _host = host;
            _standIn = standIn;
        }

        [Fact]
        public async Task Evaluate_finds_the_listed_person_clears_the_other_and_stores_both()
        {
            var token = await SetUpAsync();
            // The configurationName must match the configuration SetUpAsync creates, or the body
            // carries a configuration error instead.
            var answer = await Evaluate(new
            {
                ldiTenant = "Default",
                accessKey = "key-1",
                configurationName = "ApiEvaluate",
                evaluationName = "Customers",
                entities = new[]
                {
                    new { identification = "C-1", nombre = "Juan Perez" },
                    new { identification = "C-2", nombre = "Roberto Fernandez" }
                }
            }, token);

            // The whole answer is the failure message, so a refused call shows its error.
            Assert.True((bool)answer["success"], answer.ToString());
            // On success the accessKey sent in the request comes back as is.
            Assert.Equal("key-1", (string)answer["accessKey"]);
            var result = answer["result"];
            // evaluationSize equals the two entities sent; the three counters below each expect
            // one, the single entity that had a hit.
            Assert.Equal(2, (int)result["evaluationSize"]);
            Assert.Equal(1, (int)result["potentialCount"]);
            Assert.Equal(1, (int)result["resultCount"]);
            Assert.Equal(1, (int)result["count"]);
            Assert.Equal("JUAN CARLOS PEREZ", (string)result["entities"][0]["partialEntityRelated"].Single()["nombre"]);
            Assert.Empty(result["entities"][1]["partialEntityRelated"]);
            // Each entity gets its own stored evaluation: two positive ids that differ.
            Assert.Equal(2, result["evaluationIds"].Select(x => (long)x).Where(x => x > 0).Distinct().Count());

            // Not normalized, "Perez, Juan" is still two words: the comma and the space make no empty third one.
            var reversed = await Evaluate(new { ldiTenant = "Default", configurationName = "ApiEvaluate", applyNormalizerEngine = false, entities = new[] { new { identification = "C-4", nombre = "Perez, Juan" } } }, token);
            // This request sends no accessKey or evaluationName; only the match is checked.
            Assert.Equal("JUAN CARLOS PEREZ", (string)reversed["result"]["entities"][0]["partialEntityRelated"].Single()["nombre"]);
        }

        [Fact]
        public async Task Evaluate_answers_an_unknown_tenant_and_an_unknown_configuration_in_its_body()
        {
            var token = await SetUpAsync();
            var entities = new[] { new { identification = "C-3", nombre = "Juan Perez" } };

            // An unknown tenant still gets HTTP 200, since Evaluate asserts it, and the failure is
            // reported in the body.
            var tenant = await Evaluate(new { ldiTenant = "NoSuchTenant", accessKey = "key-2", entities }, token);
            Assert.False((bool)tenant["success"]);
            // On failure accessKey no longer echoes the key sent (key-2) but carries an error
            // code.
            Assert.Equal("API_TENANT_NOT_FOUND", (string)tenant["accessKey"]);
            // The body's status is 404 while the HTTP status stays 200.
            Assert.Equal(404, (int)tenant["status"]);
            Assert.Equal("TenantNotFound", (string)tenant["error"]["code"]);

            // No accessKey is sent here, so the code found in accessKey comes from the endpoint
            // alone.
            var configuration = await Evaluate(new { ldiTenant = "Default", configurationName = "NoSuchConfiguration", entities }, token);
            Assert.Equal("GRAPE_NOT_VALID_CONFIGURATION", (string)configuration["accessKey"]);
        }

        /// <summary>
        /// Once per run: the host admin's source and Ldi settings (pointing at the stand-in) and the
        /// tenant's features Ldi.SaaSApi and Ldi.SaaSApi.Compliance; the tenant admin's search
        /// configuration "ApiEvaluate". Returns the tenant admin's token.
        /// </summary>
        private async Task<string> SetUpAsync()
        {
            // Logged in before taking the gate, so every test gets a token even when setup is
            // already done.
            var tenantToken = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
            await Gate.WaitAsync();
            try
            {
                // A later test finds setup done and only returns its token.
                if (_ready)
                {
                    return tenantToken;
                }

                // The host admin owns the host sources and the Ldi settings.
                var hostToken = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "");
                var kind = (JObject)(await Call("POST", "LdiHostConfiguration/CreateOrUpdateHostSourceKind", new { code = "ASAN", legend = "API sanctions" }, hostToken))["result"];
                var source = (JObject)(await Call("POST", "LdiHostConfiguration/CreateOrUpdateHostSource", new { name = "A_SAN", kindId = (int)kind["id"], caption = "A_SAN", isEnabled = true }, hostToken))["result"];
                // The source is sent again inside the search configuration, so its JSON carries
                // the kind object too.
                source["kind"] = kind;

                Assert.True((bool)(await Call("PUT", "LdiSettings/UpdateAllSettings", new
                {
                    bulletinsSearchSettings = new { baseUri = _standIn.Address + "/gw/ldi/bulletins", userName = "bo", password = "bo" },
                    informacionFiscalSettings = new { baseUri = _standIn.Address + "/gw/ldi/informacion-fiscal" },
                    moreInfoSearchSettings = new { baseUri = _standIn.Address + "/gw/ldi/more-information" },
                    sourcesSearchSettings = new { baseUri = _standIn.Address, indexName = "ldi", userName = "ldi", password = "ldi-secret" }
                }, hostToken))["success"]);

                // The tenant id is read with the tenant token; the host token enables the
                // features.
                await _host.EnableFeaturesAsync(await _host.TenantIdAsync(tenantToken), hostToken, "Ldi.SaaSApi", "Ldi.SaaSApi.Compliance");

                // Created with the tenant token, under the name both tests send as
                // configurationName.
                var configuration = await Call("POST", "LdiConfiguration/CreateOrUpdateSearchConfiguration", new { name = "ApiEvaluate", factorSimilitud = 80, factorSimilitudInverso = 10, sources = new[] { source } }, tenantToken);
                Assert.True((bool)configuration["success"], configuration.ToString());
                // Marked ready only after every step above has succeeded.
                _ready = true;
                return tenantToken;
            }
            finally
            {
                // Released in finally so that a failed setup does not leave the other tests
                // waiting.
                Gate.Release();
            }
        }

        /// <summary>
        /// Fails the test on any HTTP status other than 200 and returns the parsed body.
        /// </summary>
        private async Task<JObject> Evaluate(object body, string token)
        {
            var (status, answer) = await Send("POST", "/api/ldi/Evaluate", body, token);
            Assert.Equal(200, status);
            return answer;
        }

        /// <summary>
        /// Ignores the HTTP status and returns only the body.
        /// </summary>
        private async Task<JObject> Call(string method, string service, object body, string token)
        {
            return (await Send(method, Api + service, body, token)).answer;
        }

        /// <summary>
        /// Builds the HTTP context directly on the host's server, with no HTTP client, and returns
        /// the status with the parsed body.
        /// </summary>
        private async Task<(int status, JObject answer)> Send(string method, string url, object body, string token)
        {
            var context = await _host.Server.SendAsync(c =>
            {
                c.Request.Method = method;
                c.Request.Path = url;
                // The bearer header is sent on every request.
                c.Request.Headers["Authorization"] = "Bearer " + token;
                // With no body, neither content type nor body is set.
                if (body != null)
                {
                    c.Request.ContentType = "application/json";
                    c.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)));
                }

                // Requests appear to come from the local machine to any code that reads the
                // caller's address.
                c.Connection.RemoteIpAddress = IPAddress.Loopback;
            });
            // The response body is read to the end and must be a JSON object, or JObject.Parse
            // throws.
            using var reader = new StreamReader(context.Response.Body);
            return (context.Response.StatusCode, JObject.Parse(await reader.ReadToEndAsync()));
        }
    }
}

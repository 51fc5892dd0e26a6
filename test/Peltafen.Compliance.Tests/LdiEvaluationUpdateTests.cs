/*
 * Tests the evaluation update and the advanced search options services through the shared host's
 * HTTP helpers. Each test calls SetUpAsync with its own source name and kind code. The host admin
 * then creates a kind and an enabled source, and the method returns the tenant admin's token, the
 * tenant id and the source JSON with its kind attached. Hit builds search hits on that source, and
 * Result unwraps each answer, failing with the error message when success is false. Where HTTP
 * cannot show an effect, the tests open a unit of work and read or write the database directly.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// LdiEvaluation's UpdateRegisteredEvaluation and GetAdvancedSearchOptions over HTTP, on a host
    /// source of their own (no search server needed: the hits are those a search gives).
    /// </summary>
    [Collection("Host")]
    public class LdiEvaluationUpdateTests
    {
        /// <summary>
        /// Route prefix for application services, joined to each service path.
        /// </summary>
        private const string Api = "/api/services/app/";

        /// <summary>
        /// Not an IClassFixture, so xUnit supplies it from the "Host" collection.
        /// </summary>
        private readonly ComplianceHostFixture _host;

        public LdiEvaluationUpdateTests(ComplianceHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task An_update_replaces_the_matches_bulletins_and_labels_and_one_without_matches_is_refused()
        {
            // The tenant id is not needed here.
            var (token, _, source) = await SetUpAsync("T_UPD", "UPD");
            // Two hits on the same source that differ in name and document; the document tells
            // them apart later.
            var hits = new[] { Hit(source, "PEDRO LOPEZ", "111"), Hit(source, "PEDRO LOPEZ DIAZ", "222") };
            // Each match is registered with the label "pending" and evaluation 0.
            var registered = Result(await _host.PostAsync(Api + "LdiEvaluation/RegisterEvaluation", new
            {
                searchedName = "Pedro Lopez",
                matches = hits.Select(h => new { hit = h, labels = new[] { "pending" }, evaluation = 0 }).ToArray()
            }, token));
            var id = (long)registered["evaluationId"];

            // The update sends "sanctions" twice, gives the two matches different evaluations, and
            // adds two bulletins, only the first with register true.
            Result(await _host.PostAsync(Api + "LdiEvaluation/UpdateRegisteredEvaluation", new
            {
                evaluationId = id,
                matches = new object[]
                {
                    new { hit = hits[0], labels = new[] { "sanctions", "sanctions", "confirmed" }, evaluation = 2 },
                    new { hit = hits[1], labels = new[] { "homonym" }, evaluation = 1 }
                },
                bulletins = new object[]
                {
                    new { url = "http://bo/1", year = 2024, labels = new[] { "court" }, register = true },
                    new { url = "http://bo/2", labels = new[] { "skipped" }, register = false }
                }
            }, token));

            // After the update the counts expect one positive and one negative match, one for each
            // evaluation value sent.
            var matches = Result(await _host.GetAsync(Api + "LdiEvaluations/EvaluationDetailsMarches?id=" + id, token));
            Assert.Equal(2, (int)matches["matchCount"]);
            Assert.Equal(1, (int)matches["positiveMatchCount"]);
            Assert.Equal(1, (int)matches["negativeMatchCount"]);
            // The second hit is still listed among nonEvaluatedMatches, with only the label from
            // the update; "pending" is gone.
            Assert.Equal(new[] { "homonym" }, matches["nonEvaluatedMatches"].Single(x => (string)x["hit"]["documento"] == "222")["labels"].ToObject<string[]>());

            // The evaluation keeps each label once, and the registered bulletin only.
            var uowManager = _host.Services.GetRequiredService<IUnitOfWorkManager>();
            // A unit of work must be active for uowManager.Current to hand out the DbContext.
            using (var uow = uowManager.Begin())
            {
                var context = uowManager.Current.GetDbContext<ComplianceDbContext>();
                // EvaluationId is read through EF.Property by its name in the model, not through a
                // member of the label type.
                var labels = await context.EvaluationLabels.Where(x => EF.Property<long>(x, "EvaluationId") == id).Select(x => x.Label).ToListAsync();
                // Labels of the matches and of the registered bulletin together, sorted because
                // their stored order is not asserted; "skipped" belongs to the unregistered
                // bulletin and is absent.
                Assert.Equal(new[] { "confirmed", "court", "homonym", "sanctions" }, labels.OrderBy(x => x));
                // Only the bulletin sent with register true is stored.
                Assert.Equal(new[] { "http://bo/1" }, await context.EvaluationBulletins.Where(x => x.EvaluationId == id).Select(x => x.Url).ToListAsync());
                await uow.CompleteAsync();
            }

            // An update with an empty matches list is refused, and the exact message is checked.
            var none = await _host.PostAsync(Api + "LdiEvaluation/UpdateRegisteredEvaluation", new { evaluationId = id, matches = new object[0] }, token);
            Assert.Equal("A required value is missing: matches", (string)none["error"]["message"]);
        }

        [Fact]
        public async Task The_advanced_search_options_give_the_sources_modes_synonyms_and_the_searches_of_the_month()
        {
            var (token, tenantId, source) = await SetUpAsync("T_ADV", "ADV");
            using (var uow = _host.Services.GetRequiredService<IUnitOfWorkManager>().Begin())
            {
                // Lines are split on newlines and names on commas, with or without a space; the
                // expected result below drops the one-name line.
                await _host.Services.GetRequiredService<ISettingManager>()
                    .ChangeSettingForTenantAsync(tenantId, "Ldi.Tenant.NameSynonyms", "JOSE, PEPE\nFRANCISCO,PACO\nALONE");
                await uow.CompleteAsync();
            }

            // Read before the inserts because earlier tests or runs may already have usages this
            // month; the check below uses only the difference.
            var before = (int)Result(await _host.GetAsync(Api + "LdiEvaluation/GetAdvancedSearchOptions", token))["onLineSearchUsageCount"];

            // Two on-line searches this month count; another service's use and last month's don't.
            using (var uow = _host.Services.GetRequiredService<IUnitOfWorkManager>().Begin())
            {
                var usages = _host.Services.GetRequiredService<IRepository<ServiceUsage, long>>();
                // Four rows: two on-line searches now, one bulletins search now, and one on-line
                // search a month and a day back.
                foreach (var (kind, when) in new[]
                {
                    (LdiServiceKind.OnLine_Search_Sources, Clock.Now), (LdiServiceKind.OnLine_Search_Sources, Clock.Now),
                    (LdiServiceKind.BulletinsSearch, Clock.Now), (LdiServiceKind.OnLine_Search_Sources, Clock.Now.AddMonths(-1).AddDays(-1))
                })
                {
                    // Written straight through the repository, so no service call records usage of
                    // its own.
                    await usages.InsertAsync(new ServiceUsage { TenantId = tenantId, Kind = kind, TimestampUtc = when, StatusCode = 200, Caller = "test", RemoteIP = "127.0.0.1" });
                }

                await uow.CompleteAsync();
            }

            // Read again after the unit of work above has completed.
            var options = Result(await _host.GetAsync(Api + "LdiEvaluation/GetAdvancedSearchOptions", token));
            // Only the two current on-line searches are added to the earlier count.
            Assert.Equal(before + 2, (int)options["onLineSearchUsageCount"]);
            Assert.Contains(options["sources"], x => (int)x["id"] == (int)source["id"]);
            // The mode values come back as strings, in this order.
            Assert.Equal(new[] { "false", "true" }, options["modes"].Select(x => (string)x["value"]));
            // Spaces after the commas are gone, and the one-name line yields no group.
            Assert.Equal(new[] { new[] { "JOSE", "PEPE" }, new[] { "FRANCISCO", "PACO" } }, options["nameSynonyms"].ToObject<string[][]>());
            Assert.Equal("All", (string)options["defaultSource"]);
        }

        /// <summary>
        /// The host admin's source kind and source (coded and named as given) and the tenant admin's token
        /// and tenant id.
        /// </summary>
        private async Task<(string token, int tenantId, JObject source)> SetUpAsync(string sourceName, string kindCode)
        {
            // The host admin owns the host kinds and sources.
            var hostToken = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "");
            var kind = (JObject)Result(await _host.PostAsync(Api + "LdiHostConfiguration/CreateOrUpdateHostSourceKind", new { code = kindCode, legend = sourceName }, hostToken));
            var source = (JObject)Result(await _host.PostAsync(Api + "LdiHostConfiguration/CreateOrUpdateHostSource", new { name = sourceName, kindId = (int)kind["id"], caption = sourceName, isEnabled = true }, hostToken));
            // The configuration and hit payloads carry the source with its kind object embedded.
            source["kind"] = kind;
            var token = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
            // The tenant id is read with the tenant admin's token.
            return (token, await _host.TenantIdAsync(token), source);
        }

        /// <summary>
        /// Anonymous hit in the shape the registration expects, with a fixed score.
        /// </summary>
        private static object Hit(JObject source, string name, string document)
        {
            return new { fuente = source, nombre = name, documento = document, score = 90 };
        }

        private static JToken Result(JObject answer)
        {
            // SelectToken yields null when there is no error message, so the assertion then has no
            // text.
            Assert.True((bool)answer["success"], (string)answer.SelectToken("error.message"));
            return answer["result"];
        }
    }
}

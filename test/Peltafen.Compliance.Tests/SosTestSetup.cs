/*
 * Prepares the Default tenant for the Sos alert tests through HTTP calls and direct inserts, and
 * returns the tenant admin's token and the ids it made as a SosSetup. RunAsync logs in the host
 * admin to turn the Sos feature on, then inserts an identification type and a person. It builds a
 * unit and a one-step workflow treated by that unit, approves the workflow and creates an enabled
 * alert configuration on it. Names get Guid fragments, so repeated runs against the same database
 * stay distinct.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>What <see cref="SosTestSetup.RunAsync"/> made: the tenant admin's token and the ids.</summary>
    public record SosSetup(string Token, int TenantId, long AdminId, long PersonId, long UnitId, long ConfigId);

    /// <summary>
    /// The setup of the Sos alert tests: Sos on for the Default tenant, a person (named and
    /// identified as given), and an alert configuration with an approved one-step workflow of a unit.
    /// </summary>
    public static class SosTestSetup
    {
        private const string Api = "/api/services/app/";

        /// <summary>Sos and its businesses' features.</summary>
        public static readonly string[] Features = { "Sos", "Sos.Businesses", "Sos.Businesses.Alyc", "Sos.Businesses.Banking", "Sos.Businesses.Concesionarios", "Sos.Businesses.Cva", "Sos.Businesses.Psp", "Sos.Businesses.Sgr" };

        /// <summary>
        /// label names the identification type, the person, and the unit, workflow and
        /// configuration; identification is the person's identification.
        /// </summary>
        public static async Task<SosSetup> RunAsync(ComplianceHostFixture host, string label, string identification)
        {
            // An empty tenant name logs in as the host admin, who enables tenant features.
            var hostAdmin = await host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "");
            var token = await host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
            var session = await host.SessionAsync(token);
            // The session gives the tenant id here, and the admin's user id for the result.
            var tenantId = (int)session["tenantId"];
            // Only the Sos feature itself, not the business features listed in Features.
            await host.EnableFeaturesAsync(tenantId, hostAdmin, "Sos");

            // Arguments bind to @p, @p1, @p2 and @p3 in order, so here @p1 is the name and @p the
            // tenant id.
            var idType = await host.ScalarAsync("insert into \"People\".\"IdentificationType\"(\"Name\",\"TenantId\",\"IsDeleted\") values (@p1, @p, false) returning \"Id\"", tenantId, "DNI " + label);
            var personId = await host.ScalarAsync("insert into \"People\".\"Person\"(\"TenantId\",\"Identification\",\"IdentificationTypeId\",\"Name\",\"PersonType\",\"IsDeleted\",\"CreationTime\") values (@p, @p2, @p1, @p3, 0, false, now()) returning \"Id\"", tenantId, idType, identification, label + " Sos");

            // Posts with the tenant token, fails the test unless the answer succeeded (showing the
            // whole answer), and returns the result.
            async Task<JToken> Post(string service, object body)
            {
                var answer = await host.PostAsync(Api + service, body, token);
                Assert.True((bool)answer["success"], answer.ToString());
                return answer["result"];
            }

            // Unit, workflow joined to the unit, one step treated by that unit, then approval.
            var unit = (long)(await Post("OrganizationUnit/CreateOrganizationUnit", new { displayName = label + " " + Guid.NewGuid().ToString("N").Substring(0, 6) }))["id"];
            var workflow = (string)(await Post("Workflow/CreateOrUpdateWorkflow", new { name = label + " " + Guid.NewGuid().ToString("N").Substring(0, 6) }))["id"];
            await Post("Workflow/AddOrganizationUnit", new { workflowId = workflow, organizationUnitId = unit });
            await Post("Workflow/CreateOrUpdateStep", new { workflowId = workflow, name = "Analisis", ouTratamientoId = unit, daysToExpiration = 5, canBePosponed = true, assignOption = 0, jobPriority = 0 });
            await Post("Workflow/ApproveWorkflow", new { workflowId = workflow });
            var name = label + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // An enabled configuration on the approved workflow, with an empty rule set.
            await Post("SosParametrization/CreateOrUpdateAlertConfig", new
            {
                name, workflowId = workflow, workflowMappingMode = 0, personSkipOption = 0, groupPersonInCases = false, daysToExpiration = 10, riskLevel = 3,
                serializedRuleSet = "{}", isEnabled = true, ruleSet = new { ruleMatching = 0, rules = new object[0] },
                auditoriaIncumplimiento = new { isActive = true, actionTime = 0, actionDays = 5, generateAlert = false }
            });
            // The create call's result isn't read; the id comes from listing with the unique name
            // as filter and picking the exact name.
            var configId = (long)(await Post("SosParametrization/GetAlertConfigForList", new { maxResultCount = 100, filter = name }))["items"].Single(x => (string)x["name"] == name)["id"];
            return new SosSetup(token, tenantId, (long)session["userId"], personId, unit, configId);
        }
    }
}

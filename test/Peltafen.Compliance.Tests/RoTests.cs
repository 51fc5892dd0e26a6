/*
 * Drives the Ro application services over HTTP through the shared host fixture and checks what
 * comes back as JSON. Every request goes through Post, Get or Error, which put the service path
 * after the API prefix and attach the token from TenantAdminAsync. The first request of any test
 * therefore runs the one-time setup: it enables the feature, logs in and creates the unit whose id
 * the tests then put in charge of nodes, controls and plans. Each test builds its own map, and the
 * control tests make their own controls, with a fresh Guid in the names. Nothing is deleted
 * between tests, so assertions over shared lists use Contains, filters or before/after counts
 * rather than exact totals.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Domain.Uow;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The Ro (operational risk) jobs over HTTP, as the Default tenant's admin: the risk map and its
    /// evaluations, the node selector, controls and their executions, action plans and the tasks.
    /// </summary>
    [Collection("Host")]
    public class RoTests
    {
        /// <summary>
        /// Prefix put before every service path by Post, Get, Error and the unit creation in
        /// TenantAdminAsync.
        /// </summary>
        private const string Api = "/api/services/app/";
        /// <summary>
        /// Used both to create the unit in setup and to check the responsible unit's display name
        /// in the node edit data.
        /// </summary>
        private const string UnitName = "Operational risk owners";
        /// <summary>
        /// One slot, so only one caller at a time can run or read the one-time setup in
        /// TenantAdminAsync.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null until setup finishes; the null check in TenantAdminAsync decides whether setup
        /// runs.
        /// </summary>
        private static string _token;
        /// <summary>
        /// Read when an anonymous request body is built, which happens before that request fetches
        /// its token, so it is valid only after an earlier request has run setup.
        /// </summary>
        private static long _ouId;

        /// <summary>
        /// Fixture shared by the "Host" collection; every request and the service container come
        /// from it.
        /// </summary>
        private readonly ComplianceHostFixture _host;

        public RoTests(ComplianceHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task Risk_map_nodes_are_created_edited_and_read_as_tree_branch_and_path()
        {
            // Gives a map, a unit node (kind 0) under it and two risk nodes (kind 1), "Cash
            // handling" and "Card fraud", under the unit.
            var (map, unit, risk, other) = await CreateMapAsync();

            // The branch is expected in name order: "Card fraud" comes first although "Cash
            // handling" was created first.
            Assert.Equal(new[] { "Card fraud", "Cash handling" }, Names(await Get($"RoRiskManagement/GetBranch?parentId={unit}")));
            Assert.Equal(new[] { "Branch network" }, Names(await Post("RoRiskManagement/GetTreeChildren", new { parentId = map })));
            // The path runs from the root down: map, unit, then the risk itself.
            Assert.Equal(new[] { map, unit, risk }, (await Get($"RoRiskManagement/GetRiskMapPathForNode?id={risk}")).Select(x => (string)x["id"]));
            // Four is every node of this map: the map, the unit and both risks, so the tree also
            // holds the sibling of the asked node.
            Assert.Equal(4, (await Get($"RoRiskManagement/GetTreeForNode?id={risk}")).Count());
            // A filter brings each match with its ancestors.
            var filtered = await Post("RoRiskManagement/GetTreeFiltered", new { filter = "Card fraud" });
            // The filter is not limited to this map and earlier maps hold "Card fraud" nodes too,
            // so only membership is checked.
            Assert.Contains(filtered, x => (string)x["id"] == other);
            Assert.Contains(filtered, x => (string)x["id"] == map);

            // Passing an existing id makes the call an update; the new name is then read back.
            await Post("RoRiskManagement/CreateOrUpdateRiskMapNode", new { id = other, parentId = unit, kind = 1, name = "Card fraud online" });
            Assert.Equal("Card fraud online", (string)(await Get($"RoRiskManagement/GetRiskMapNode?id={other}"))["name"]);
            var editData = await Post("RoRiskManagement/GetRiskMapNodeEditData", new { parentId = unit, id = unit });
            Assert.Equal(UnitName, (string)editData["node"]["responsibleOU"]["displayName"]);
            // Two path entries for the unit: the map and the unit itself.
            Assert.Equal(2, editData["path"].Count());
        }

        [Fact]
        public async Task Node_selector_gives_roots_children_and_the_trees_of_chosen_nodes()
        {
            var (map, unit, risk, _) = await CreateMapAsync();

            // Roots include maps from other tests, so only this map's presence is checked.
            Assert.Contains(await Get("RoRiskNodeSelector/GetRootNodes"), x => (string)x["id"] == map);
            Assert.Equal(2, (await Get($"RoRiskNodeSelector/GetChildren?id={unit}")).Count());
            var tree = await Post("RoRiskNodeSelector/GetTreeForNodes", new { nodeIds = new[] { risk } });
            // Only the map and unit ids are compared, sorted, since the order of the returned
            // nodes is not asserted.
            Assert.Equal(new[] { map, unit }.OrderBy(x => x), tree.Select(x => (string)x["id"]).Where(x => x == map || x == unit).OrderBy(x => x));
            Assert.Equal(4, tree.Count());
        }

        [Fact]
        public async Task A_node_without_a_name_or_with_a_sibling_s_name_is_refused()
        {
            var (_, unit, _, _) = await CreateMapAsync();

            // A name of one space is refused the same way as an empty one; the check only needs
            // "Name" in the message.
            Assert.Contains("Name", await Error("RoRiskManagement/CreateRiskMap", new { name = " " }));
            Assert.Contains("Name", await Error("RoRiskManagement/CreateOrUpdateRiskMapNode", new { parentId = unit, kind = 1, name = "" }));
            // "Cash handling" already exists under this unit from CreateMapAsync, so creating it
            // again is a sibling clash.
            Assert.Equal("A node with this name already exists under the same parent.",
                await Error("RoRiskManagement/CreateOrUpdateRiskMapNode", new { parentId = unit, kind = 1, name = "Cash handling" }));
            Assert.Equal("The risk map node was not found.", await Error("RoRiskManagement/DeleteRiskMapNode", new { id = "nope" }));
        }

        [Fact]
        public async Task Deleting_a_node_with_children_marks_only_that_node_and_recover_brings_it_back()
        {
            var (map, unit, risk, _) = await CreateMapAsync();

            // Deleting the unit hides it from the map's children, but its two risks keep isDeleted
            // false.
            await Post("RoRiskManagement/DeleteRiskMapNode", new { id = unit });
            Assert.Empty(await Post("RoRiskManagement/GetTreeChildren", new { parentId = map }));
            // With showDeletedItems the deleted unit is listed again, and it is the map's only
            // child.
            Assert.Single(await Post("RoRiskManagement/GetTreeChildren", new { parentId = map, showDeletedItems = true }));
            Assert.All(await Get($"RoRiskManagement/GetBranch?parentId={unit}"), x => Assert.False((bool)x["isDeleted"]));

            await Post("RoRiskManagement/RecoverRiskMapNode", new { id = unit });
            Assert.Single(await Post("RoRiskManagement/GetTreeChildren", new { parentId = map }));
            // After recovery the risk's full path of three nodes resolves again.
            Assert.Equal(3, (await Get($"RoRiskManagement/GetRiskMapPathForNode?id={risk}")).Count());
        }

        [Fact]
        public async Task A_risk_evaluation_is_registered_once_and_rolls_up_to_the_map_as_the_worst_child()
        {
            var (map, unit, risk, _) = await CreateMapAsync();

            // The planning note given here is read back below under
            // evaluation.notaPlanificacion.data.
            var evaluation = (string)await Post("RoRiskManagement/CreateRiskEvaluationOrGetTheCurrentOne", new { riskId = risk, notaPlanificacion = "Quarterly" });
            // Asking again in the same period gives the open evaluation, not a second one.
            Assert.Equal(evaluation, (string)await Post("RoRiskManagement/CreateRiskEvaluationOrGetTheCurrentOne", new { riskId = risk }));
            Assert.Equal("Quarterly", (string)(await Get($"RoRiskManagement/GetEvaluation?id={evaluation}"))["evaluation"]["notaPlanificacion"]["data"]);

            // With impacto 5, probabilidad 3 and ajuste 25 the test expects an inherent risk of
            // 15, which is 5 × 3, and a residual of 11.25, which is 15 reduced by 25 percent.
            await RegisterEvaluationAsync(evaluation, impacto: 5, probabilidad: 3, ajuste: 25);
            var node = await Get($"RoRiskManagement/GetRiskMapNode?id={risk}");
            Assert.Equal(15, (int)node["riesgoInherente"]);
            Assert.Equal(11.25m, (decimal)node["riesgoResidual"]);
            var top = await Get($"RoRiskManagement/GetRiskMapNode?id={map}");
            // The map's residual equals the risk's because this is the only evaluated risk under
            // it.
            Assert.Equal(11.25m, (decimal)top["riesgoResidual"]);
            // Starting from the map's own evaluation id, the worst child found is the evaluation
            // just registered.
            Assert.Equal(evaluation, (string)await Get($"RoRiskManagement/FindWorstChildEvaluationIdOfRiskNode?id={top["riskEvaluationId"]}"));

            var history = await Get($"RoRiskManagement/GetEvaluationHistoryFromEvaluation?id={evaluation}");
            // One history entry, whose node path has three entries: map, unit and risk.
            Assert.Equal(3, history.Single()["riskNode"]["path"].Count());
            var evolution = await Get($"RoRiskManagement/GetRiskMapNodeEvolution?id={risk}");
            // The first evolution series holds a single point, the inherent value 15.
            Assert.Equal(15d, (double)evolution[0]["series"].Single()["value"]);

            // Registering the same evaluation a second time comes back only as the generic
            // internal error text.
            Assert.Equal("An internal error occurred during your request!", await Error("RoRiskManagement/RegisterRiskEvaluation",
                new { evaluationId = evaluation, comentarioEvaluacion = "again", impacto = 1, probabilidad = 1, ajusteRiesgoResidual = 0, estrategiaDeMitigacion = 1 }));
            // The unit was created with kind 0, so asking for its evaluation is refused.
            Assert.Equal("Only risk nodes can be evaluated.", await Error("RoRiskManagement/CreateRiskEvaluationOrGetTheCurrentOne", new { riskId = unit }));
        }

        [Fact]
        public async Task The_five_by_five_matrix_offers_five_distinct_scores()
        {
            var (_, _, risk, _) = await CreateMapAsync();
            // The evaluation is created before the setting changes; the options offered are read
            // after the change.
            var evaluation = (string)await Post("RoRiskManagement/CreateRiskEvaluationOrGetTheCurrentOne", new { riskId = risk });
            // The setting is stored for the whole tenant and the host is shared, so it is put back
            // in finally even when an assertion fails.
            await ChangeTenantSettingAsync("Ro.Evaluation.Matrix.Size", "5x5");
            try
            {
                var dto = await Get($"RoRiskManagement/GetEvaluation?id={evaluation}");
                Assert.Equal(new[] { "1", "2", "3", "4", "5" }, dto["impactos"].Select(x => (string)x["value"]));
                Assert.Equal(new[] { "1", "2", "3", "4", "5" }, dto["probabilidades"].Select(x => (string)x["value"]));
            }
            finally
            {
                await ChangeTenantSettingAsync("Ro.Evaluation.Matrix.Size", "3x3");
            }
        }

        [Fact]
        public async Task An_evaluation_with_a_plan_holds_the_risk_until_the_verified_plan_opens_the_next_one()
        {
            var (_, _, risk, _) = await CreateMapAsync();
            var evaluation = (string)await Post("RoRiskManagement/CreateRiskEvaluationOrGetTheCurrentOne", new { riskId = risk });
            // Registering with a plan ties the evaluation to a new action plan owned by the setup
            // unit.
            await RegisterEvaluationAsync(evaluation, 5, 5, 0, new { title = "Add cameras", responsibleOUId = _ouId });

            Assert.Equal("The risk is in an action plan; its next evaluation starts when the plan is verified.",
                await Error("RoRiskManagement/CreateRiskEvaluationOrGetTheCurrentOne", new { riskId = risk }));
            // The plan's id is taken from the evaluation's outPlanDeAccionId.
            var plan = (string)(await Get($"RoRiskManagement/GetEvaluation?id={evaluation}"))["evaluation"]["outPlanDeAccionId"];
            Assert.Equal(evaluation, (string)(await Get($"RoPlanDeAccion/GetPlanDeAccion?id={plan}"))["riskEvaluation"]["id"]);

            await Post("RoPlanDeAccion/RegisterExecutionOfStep1", new { planDeAccionId = plan, executionComment = "Installed" });
            await Post("RoPlanDeAccion/RegisterExecutionOfStep2", new { planDeAccionId = plan, verificationOpinion = "Working", efectividad = 1 });
            // Verifying step 2 produces the next evaluation, whose id the plan view gives as
            // outputEntityId; asking for the current evaluation then returns it instead of an
            // error.
            var next = (string)(await Get($"RoPlanDeAccion/GetPlanDeAccionForView?id={plan}"))["outputEntityId"];
            Assert.Equal(next, (string)await Post("RoRiskManagement/CreateRiskEvaluationOrGetTheCurrentOne", new { riskId = risk }));
        }

        [Fact]
        public async Task Controls_are_created_listed_edited_deleted_recovered_and_linked_to_their_risk()
        {
            var (_, _, risk, _) = await CreateMapAsync();
            // Both controls are linked to this risk and share a Guid suffix in their names.
            var (first, second) = await CreateControlsAsync(risk);

            // Filtering on the shared suffix limits the list to this test's two controls.
            var list = await Post("RoControles/GetControlesForList", new { filter = Suffix(first.name), sorting = "name", maxResultCount = 10 });
            Assert.Equal(2, (int)list["totalCount"]);
            var edit = await Get($"RoControles/GetControlForEdit?id={first.id}");
            Assert.Equal(risk, (string)edit["control"]["relatedRisks"].Single()["riskId"]);
            await Post("RoControles/CreateOrUpdateControl", new { id = first.id, name = first.name + " (2)", frecuencia = 7 });
            // Both the renamed first control and the second are still linked to the risk; order is
            // ignored.
            Assert.Equal(new[] { first.name + " (2)", second.name }.OrderBy(x => x), Names(await Get($"RoRiskManagement/GetControlesAsociadosAlRiesgo?riskId={risk}")).OrderBy(x => x));
            Assert.Equal(risk, (string)(await Get($"RoControles/GetRiesgosAsociadosAlControl?controlId={second.id}")).Single()["id"]);
            // No id is passed, so this is a create with a name already taken.
            Assert.Equal("A control with this name already exists.", await Error("RoControles/CreateOrUpdateControl", new { name = second.name }));

            await Post("RoControles/DeleteControl", new { id = second.id });
            // A control that is already deleted is reported as not found.
            Assert.Equal("The control was not found.", await Error("RoControles/DeleteControl", new { id = second.id }));
            // With showDeletedItems the test expects exactly one item for this suffix while the
            // second control is deleted.
            Assert.Single((await Post("RoControles/GetControlesForList", new { filter = Suffix(first.name), sorting = "name", maxResultCount = 10, showDeletedItems = true }))["items"]);
            await Post("RoControles/RecoverControl", new { id = second.id });
            Assert.Equal(2, (int)(await Post("RoControles/GetControlesForList", new { filter = Suffix(first.name), sorting = "name", maxResultCount = 10 }))["totalCount"]);
        }

        [Fact]
        public async Task Control_executions_open_an_action_plan_whose_steps_run_in_order_and_restart_the_control()
        {
            var (_, _, risk, _) = await CreateMapAsync();
            var (first, second) = await CreateControlsAsync(risk);

            // Asking twice before registering returns the same open execution.
            var ejecucion = (string)await Post("RoControles/CreateControlEjecucionOrGetTheCurrentOne", new { controlId = first.id });
            Assert.Equal(ejecucion, (string)await Post("RoControles/CreateControlEjecucionOrGetTheCurrentOne", new { controlId = first.id }));
            // Four effectiveness options are offered for an execution.
            Assert.Equal(4, (await Get($"RoControles/GetControlEjecucion?id={ejecucion}"))["efectividades"].Count());
            await Post("RoControles/RegisterControlEjecucion", new { controlEjecucionId = ejecucion, comentarioEjecucion = "Keys held", efectividad = 1 });

            var withPlan = (string)await Post("RoControles/CreateControlEjecucionOrGetTheCurrentOne", new { controlId = second.id });
            // Effectiveness 3 together with a plan opens an action plan and holds the control
            // until it is verified.
            await Post("RoControles/RegisterControlEjecucion", new
            {
                controlEjecucionId = withPlan, comentarioEjecucion = "Count differs", efectividad = 3,
                planDeAccion = new { title = "Retrain tellers", responsibleOUId = _ouId }
            });
            Assert.Equal("The control is in an action plan; its next execution starts when the plan is verified.",
                await Error("RoControles/CreateControlEjecucionOrGetTheCurrentOne", new { controlId = second.id }));
            // The plan id is read from the only execution in the control's history.
            var plan = (string)(await Get($"RoControles/GetEjecucionHistoryForControl?controlId={second.id}"))["ejecuciones"].Single()["outPlanDeAccionId"];
            Assert.Equal(second.id, (string)(await Get($"RoPlanDeAccion/GetPlanDeAccion?id={plan}"))["controlEjecucion"]["controlId"]);

            // Step 2 before step 1 is refused, shown only as the generic internal error text.
            Assert.Equal("An internal error occurred during your request!", await Error("RoPlanDeAccion/RegisterExecutionOfStep2", new { planDeAccionId = plan, verificationOpinion = "early", efectividad = 1 }));
            await Post("RoPlanDeAccion/RegisterExecutionOfStep1", new { planDeAccionId = plan, executionComment = "Sessions held" });
            // After step 1 the plan waits at step 2.
            Assert.Equal(2, (int)(await Get($"RoPlanDeAccion/GetPlanDeAccionForView?id={plan}"))["currentStep"]);
            await Post("RoPlanDeAccion/RegisterExecutionOfStep2", new { planDeAccionId = plan, verificationOpinion = "Counts match", efectividad = 1 });

            var view = await Get($"RoPlanDeAccion/GetPlanDeAccionForView?id={plan}");
            // After step 2 the current step is 0 and the plan gives the next execution as
            // outputEntityId.
            Assert.Equal(0, (int)view["currentStep"]);
            var next = (string)view["outputEntityId"];
            var chain = await Get($"RoControles/GetEjecucionHistoryFromEjecucion?id={next}");
            // The chain is newest first: the new execution, then the one that opened the plan.
            Assert.Equal(new[] { next, withPlan }, chain.Select(x => (string)x["id"]));
            // The new execution records the plan it came from as inPlanDeAccionId.
            Assert.Equal(plan, (string)chain[0]["inPlanDeAccionId"]);
            Assert.Equal("The action plan was not found.", await Error("RoPlanDeAccion/RegisterExecutionOfStep1", new { planDeAccionId = "nope", executionComment = "x" }));
        }

        [Fact]
        public async Task An_ineffective_execution_without_a_plan_starts_an_evaluation_of_its_risks_seen_in_the_tasks()
        {
            var (_, _, risk, _) = await CreateMapAsync();
            var (first, _) = await CreateControlsAsync(risk);
            // Counts are taken before and after, since other tests add pending tasks too.
            var before = await Get("RoTasks/GetPendingTasksListData");

            // The execution is assigned to the setup unit so it shows among the pending control
            // executions.
            var ejecucion = (string)await Post("RoControles/CreateControlEjecucionOrGetTheCurrentOne", new { controlId = first.id, asignadoOUId = _ouId });
            var pendingControls = await Post("RoTasks/GetPendingControlesEjecucion", new { filter = first.name, userFilterOption = 0, maxResultCount = 10 });
            Assert.Equal(ejecucion, (string)pendingControls["items"].Single()["id"]);
            // Effectiveness 3 without a plan starts an evaluation of the control's risk instead.
            await Post("RoControles/RegisterControlEjecucion", new { controlEjecucionId = ejecucion, comentarioEjecucion = "Key missing", efectividad = 3 });

            // Every test creates a "Cash handling" risk, so the list is large and the item is
            // picked by this test's risk id.
            var pending = await Post("RoTasks/GetPendingRiskMapEvaluations", new { filter = "Cash handling", userFilterOption = 0, maxResultCount = 50 });
            var started = pending["items"].Single(x => (string)x["riskNodeId"] == risk);
            // The started evaluation's planning note names the control that triggered it.
            Assert.Contains(first.name, (string)started["notaPlanificacion"]["data"]);
            var after = await Get("RoTasks/GetPendingTasksListData");
            // Exactly one more pending evaluation than before.
            Assert.Equal((int)before["riskMapEvaluationCount"] + 1, (int)after["riskMapEvaluationCount"]);
            // The registered execution is no longer pending.
            Assert.Empty((await Post("RoTasks/GetPendingControlesEjecucion", new { filter = first.name, userFilterOption = 0, maxResultCount = 10 }))["items"]);
            // The plan count from the summary matches the total of the pending plans list.
            Assert.Equal((int)after["planDeAccionCount"], (int)(await Post("RoTasks/GetPendingPlanesDeAccion", new { userFilterOption = 0, maxResultCount = 1 }))["totalCount"]);
        }

        private async Task<(string map, string unit, string risk, string other)> CreateMapAsync()
        {
            // Only the map's name is unique; child names repeat in every map. This first request
            // also runs setup, so _ouId is set when the next body is built.
            var map = (string)(await Post("RoRiskManagement/CreateRiskMap", new { name = "Map " + Guid.NewGuid().ToString("N") }))["id"];
            var unit = (string)(await Post("RoRiskManagement/CreateOrUpdateRiskMapNode", new { parentId = map, kind = 0, name = "Branch network", responsibleOUId = _ouId }))["id"];
            var risk = (string)(await Post("RoRiskManagement/CreateOrUpdateRiskMapNode", new { parentId = unit, kind = 1, name = "Cash handling" }))["id"];
            var other = (string)(await Post("RoRiskManagement/CreateOrUpdateRiskMapNode", new { parentId = unit, kind = 1, name = "Card fraud" }))["id"];
            return (map, unit, risk, other);
        }

        private async Task<((string id, string name) first, (string id, string name) second)> CreateControlsAsync(string risk)
        {
            // Gives both names a common suffix so the list below finds just these two controls.
            var suffix = Guid.NewGuid().ToString("N");
            var names = new[] { "Dual custody " + suffix, "Daily cash count " + suffix };
            foreach (var name in names)
            {
                await Post("RoControles/CreateOrUpdateControl", new { name, responsibleOUId = _ouId, relatedRisks = new[] { new { riskId = risk } } });
            }

            // The create calls' results are not read, so the ids are taken from a list filtered on
            // the suffix.
            var items = (await Post("RoControles/GetControlesForList", new { filter = suffix, sorting = "name", maxResultCount = 10 }))["items"];
            // Single fails the test if a name is missing or appears twice.
            string Id(string name) => (string)items.Single(x => (string)x["name"] == name)["id"];
            return ((Id(names[0]), names[0]), (Id(names[1]), names[1]));
        }

        private Task<JToken> RegisterEvaluationAsync(string evaluation, int impacto, int probabilidad, int ajuste, object planDeAccion = null)
        {
            // estrategiaDeMitigacion is fixed at 2; a null planDeAccion is sent as a null property
            // and registers the evaluation without a plan.
            return Post("RoRiskManagement/RegisterRiskEvaluation", new
            {
                evaluationId = evaluation, comentarioEvaluacion = "Reviewed", impacto, probabilidad,
                ajusteRiesgoResidual = ajuste, estrategiaDeMitigacion = 2, planDeAccion
            });
        }

        /// <summary>
        /// Text after the last space, for example "Dual custody x1" gives "x1"; a name without a
        /// space is returned whole, since the index is -1 plus 1.
        /// </summary>
        private static string Suffix(string name) => name.Substring(name.LastIndexOf(' ') + 1);

        private static string[] Names(JToken nodes) => nodes.Select(x => (string)x["name"]).ToArray();

        /// <summary>
        /// Success returns the JSON of a successful call; Error below always POSTs and returns the
        /// failure message.
        /// </summary>
        private async Task<JToken> Post(string service, object body) => ComplianceHostFixture.Success(await _host.PostAsync(Api + service, body, await TenantAdminAsync()));

        private async Task<JToken> Get(string service) => ComplianceHostFixture.Success(await _host.GetAsync(Api + service, await TenantAdminAsync()));

        private async Task<string> Error(string service, object body) => ComplianceHostFixture.FailureText(await _host.PostAsync(Api + service, body, await TenantAdminAsync()));

        private async Task ChangeTenantSettingAsync(string name, string value)
        {
            // The tenant id is looked up with the tenant admin token, which also makes sure setup
            // has run.
            var tenantId = await _host.TenantIdAsync(await TenantAdminAsync());
            var uowManager = _host.Services.GetRequiredService<IUnitOfWorkManager>();
            // Settings are changed inside a unit of work; without CompleteAsync the change would
            // not be saved.
            using var uow = uowManager.Begin();
            await _host.Services.GetRequiredService<ISettingManager>().ChangeSettingForTenantAsync(tenantId, name, value);
            await uow.CompleteAsync();
        }

        /// <summary>
        /// Logs in as the tenant admin once. Before that, the host admin turns the module's feature
        /// (off by default) on for the tenant, and the tenant admin adds a unit to put in charge of
        /// nodes and plans.
        /// </summary>
        private async Task<string> TenantAdminAsync()
        {
            // Without the gate, two first calls at once could both log in, enable the feature and
            // create the unit.
            await Gate.WaitAsync();
            try
            {
                if (_token == null)
                {
                    var token = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
                    // The host admin logs in with no tenant name and turns the feature on for the
                    // Default tenant's id.
                    await _host.EnableFeaturesAsync(await _host.TenantIdAsync(token), await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, null), "RiesgoOperativo");

                    var unit = await _host.PostAsync(Api + "OrganizationUnit/CreateOrganizationUnit", new { displayName = UnitName }, token);
                    // The unit id is read from the raw response under result.id.
                    _ouId = (long)unit["result"]["id"];
                    // The token is stored last, so an exception earlier leaves it null and setup
                    // runs again on the next call.
                    _token = token;
                }

                return _token;
            }
            finally
            {
                // Released in finally so a failing setup does not block every later request.
                Gate.Release();
            }
        }
    }
}

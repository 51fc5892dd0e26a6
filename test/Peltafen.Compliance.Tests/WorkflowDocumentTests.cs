/*
 * Tests workflows, documents and shared grid settings over HTTP against the shared host: building,
 * approving and running workflows from inbox to next step, closed and overdue jobs, and edits that
 * remove units, steps and choices. On the document side it covers validation, publication, reading
 * with an assessment, Excel export, file saving from another tenant, and expiry by the background
 * job. SetUpAsync runs once behind a static semaphore. It enables the documents feature for the
 * Default tenant, creates the Compliance and Legal units and one admin-role user in each, and
 * keeps their tokens and ids in static fields. Workflows are started in process through
 * WorkflowService inside a unit of work with the tenant admin's session. Every other call goes
 * through the Post, Get and Error helpers, which unwrap a success or a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.Organizations;
using Abp.Runtime.Session;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Documents;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Workflows;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The workflow and document jobs, and grid settings shared between users, over HTTP, as the
    /// Default tenant's admin and two users: Ana in the Compliance unit and Bruno in the Legal unit.
    /// </summary>
    [Collection("Host")]
    public class WorkflowDocumentTests
    {
        private const string Api = "/api/services/app/";
        /// <summary>
        /// Shared by both unit users and by the admin of the tenant created in the save test.
        /// </summary>
        private const string Password = "Wf-123qwe";
        /// <summary>
        /// Static, like the tokens and ids below, so the setup done for the first test serves every
        /// later instance.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private static string _admin, _ana, _bruno;
        private static int _tenantId;
        /// <summary>
        /// Ids of the tenant admin, the two users and the Compliance and Legal units, filled by
        /// SetUpAsync.
        /// </summary>
        private static long _adminId, _anaId, _brunoId, _compliance, _legal;

        private readonly ComplianceHostFixture _host;

        public WorkflowDocumentTests(ComplianceHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task A_workflow_with_two_steps_runs_a_job_from_the_inbox_to_the_next_step()
        {
            await SetUpAsync();
            // The first step is Analysis in Compliance and the second is Legal opinion in Legal.
            var (workflow, first, second) = await CreateWorkflowAsync("Alert review");
            // The choice leads from the first step to the second. Its id is what Forward needs
            // later.
            var choice = (string)(await Post(_admin, "Workflow/AddChoice", new { stepId = first, name = "Escalate", targets = new[] { new { targetStepId = second } } }))["id"];
            // Passing the id renames the existing workflow instead of creating a new one, and the
            // list below shows the new name.
            await Post(_admin, "Workflow/CreateOrUpdateWorkflow", new { id = workflow, name = "Alert review (AML)" });
            Assert.Contains("Alert review (AML)", (await Post(_admin, "Workflow/GetWorkflowsForUIList", new { maxResultCount = 10, sorting = "Name" }))["items"].Select(x => (string)x["name"]));
            // Approval has to come first: StartAsync on an unapproved workflow throws, as the
            // refusal test shows.
            await Post(_admin, "Workflow/ApproveWorkflow", new { workflowId = workflow });

            // Starts in the Compliance unit with the Compliance user as assignee.
            var instance = await StartAsync(workflow, _anaId);

            var inbox = await Post(_ana, "Workflow/GetInboxForUser", new { organizationUnitId = _compliance, maxResultCount = 10 });
            var job = inbox["items"].Single(x => (string)x["instanceId"] == instance);
            Assert.Equal("Active", (string)job["state"]);
            // The admin is in no unit: the process inbox answers with an empty list.
            Assert.Empty((await Get(_admin, $"Workflow/GetAllProcessInstanceInboxTasks?organizationUnitId={_compliance}&status=Pending&maxResultCount=10"))["items"]);
            // Once the Compliance user has taken the job, the Legal user's attempt to take it
            // fails with a message that names the holder.
            await Post(_ana, "Workflow/TryTakeJob", new { id = (string)job["jobId"] });
            Assert.Equal("The job is already taken by Ana Alvarez.", await Error(_bruno, "Workflow/TryTakeJob", new { id = (string)job["jobId"] }));

            var navigation = await Get(_ana, $"Workflow/GetJobNavigation?jobId={job["jobId"]}");
            // The navigation offers exactly the step targeted by the one choice.
            Assert.Equal(second, (string)navigation["targetSteps"].Single()["id"]);
            // An id that is not among the step's choices is refused before anything moves.
            Assert.Equal("The choice is not offered at this step.", await Error(_ana, "Workflow/Forward", new { jobId = (string)job["jobId"], comment = "?", choiceId = "nope" }));
            await Post(_ana, "Workflow/Forward", new { jobId = (string)job["jobId"], comment = "Unusual transfers", choiceId = choice });

            var file = await Get(_admin, $"Workflow/GetWorkflowFile?id={instance}");
            // The file lists the new Legal job before the forwarded Compliance job. The forward
            // comment is therefore on the job at index 1.
            Assert.Equal(new[] { "Legal", "Compliance" }, file["jobs"].Select(x => (string)x["assignedOU"]["displayName"]));
            Assert.Equal("Unusual transfers", (string)file["jobs"][1]["comment"]);
            // The job at index 0 is in the second step, whose unit is Legal.
            Assert.Equal((long)_legal, (long)(await Get(_admin, $"Workflow/GetJobStepInfo?jobId={file["jobs"][0]["id"]}"))["ouTratamientoId"]);

            // The PDF comes back as a file token. The bytes are read from the temp file cache and
            // must start with the PDF signature.
            var pdf = File(await Get(_admin, $"Workflow/GetWorkflowFileAsPdf?id={instance}"));
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        }

        [Fact]
        public async Task A_units_closed_jobs_show_to_its_members_only_and_the_overdue_count_follows_the_overdue_list()
        {
            await SetUpAsync();
            var (workflow, first, second) = await CreateWorkflowAsync("Closing review");
            var choice = (string)(await Post(_admin, "Workflow/AddChoice", new { stepId = first, name = "Escalate", targets = new[] { new { targetStepId = second } } }))["id"];
            await Post(_admin, "Workflow/ApproveWorkflow", new { workflowId = workflow });
            var instance = await StartAsync(workflow, _anaId);
            var job = (string)(await Post(_ana, "Workflow/GetInboxForUser", new { organizationUnitId = _compliance, maxResultCount = 10 }))["items"].Single(x => (string)x["instanceId"] == instance)["jobId"];
            await Post(_ana, "Workflow/TryTakeJob", new { id = job });
            await Post(_ana, "Workflow/Forward", new { jobId = job, comment = "Done", choiceId = choice });

            // The closed jobs answer is a plain array. Within one day the Compliance member sees
            // the forwarded job.
            Assert.Contains(job, (await Post(_ana, "Workflow/GetClosedJobs", new { organizationUnitId = _compliance, daysWindow = 1 })).Select(x => (string)x["jobId"]));
            // The Legal user asks about the same unit and gets nothing, since that user is not a
            // member of Compliance.
            Assert.Empty(await Post(_bruno, "Workflow/GetClosedJobs", new { organizationUnitId = _compliance, daysWindow = 1 }));

            // An overdue job of high priority is urgent, not overdue.
            var urgent = await StartAsync(workflow, _anaId);
            // The jobs of the second instance get a due date one day in the past and priority 1.
            await _host.ScalarAsync("update \"Workflows\".\"Job\" set \"ExpirationDate\" = now() - interval '1 day', \"Priority\" = 1 where \"InstanceId\" = @p returning 1", urgent);
            var overdues = await Post(_ana, "Workflow/GetInboxForUser", new { organizationUnitId = _compliance, showType = 1, maxResultCount = 100 });
            // The paged list with showType 1 and the inbox summary must count the same jobs.
            Assert.Equal((int)overdues["totalCount"], (int)(await Get(_ana, "Workflow/GetInbox"))["summaryOverduesCount"]);
        }

        [Fact]
        public async Task A_workflow_that_is_not_approved_does_not_start_and_its_mistakes_are_refused()
        {
            await SetUpAsync();
            var (workflow, first, _) = await CreateWorkflowAsync("KYC refresh");

            // "KYC refresh" was created just above, so the same name is refused.
            Assert.Equal("A workflow with this name already exists.", await Error(_admin, "Workflow/CreateOrUpdateWorkflow", new { name = "KYC refresh" }));
            // No targets are given, so the choice is refused.
            Assert.Equal("A choice needs at least one target step.", await Error(_admin, "Workflow/AddChoice", new { stepId = first, name = "Close" }));
            Assert.Equal("The workflow was not found.", await Error(_admin, "Workflow/ApproveWorkflow", new { workflowId = "nope" }));
            // The start runs in process and not over HTTP, so the refusal arrives as a thrown
            // ValidationException and not as an error response.
            var refused = await Assert.ThrowsAsync<Errors.ValidationException>(() => StartAsync(workflow, null));
            Assert.Equal("The workflow is not approved.", refused.Errors.Single().Message);
        }

        [Fact]
        public async Task A_unit_deleted_from_one_workflow_keeps_its_steps_in_another()
        {
            await SetUpAsync();
            var (workflow, _, _) = await CreateWorkflowAsync("Sanctions check");
            var (other, first, _) = await CreateWorkflowAsync("Sanctions review");
            // Finds the link between the first workflow and the Compliance unit; the link's own id
            // is what deletion takes.
            var link = (await Get(_admin, $"Workflow/GetWorkflowForEdit?id={workflow}"))["organizationUnits"].Single(x => (long)x["organizationUnitId"] == _compliance);
            await Post(_admin, "Workflow/DeleteOrganizationUnit", new { id = (string)link["id"] });

            // Removing the unit removed its step as well, leaving only the Legal step in that
            // workflow.
            Assert.Single((await Get(_admin, $"Workflow/GetWorkflowForEdit?id={workflow}"))["steps"]);
            var kept = await Get(_admin, $"Workflow/GetWorkflowForEdit?id={other}");
            // The other workflow still has both steps, and its first step is still the initial
            // one.
            Assert.Equal((first, 2), ((string)kept["initialStepId"], kept["steps"].Count()));

            // A choice whose only target step is deleted goes with it.
            var (third, analysis, legal) = await CreateWorkflowAsync("Sanctions appeal");
            await Post(_admin, "Workflow/AddChoice", new { stepId = analysis, name = "Escalate", targets = new[] { new { targetStepId = legal } } });
            await Post(_admin, "Workflow/DeleteStep", new { id = legal });
            // After the Legal step is deleted, the Analysis step is the only step left and has no
            // choices.
            Assert.Empty((await Get(_admin, $"Workflow/GetWorkflowForEdit?id={third}"))["steps"].Single()["choices"]);
        }

        [Fact]
        public async Task A_start_in_another_unit_leaves_the_next_start_in_the_steps_own_unit()
        {
            await SetUpAsync();
            var (workflow, _, _) = await CreateWorkflowAsync("Unit override");
            await Post(_admin, "Workflow/ApproveWorkflow", new { workflowId = workflow });
            var service = _host.Services.GetRequiredService<WorkflowService>();
            var uowManager = _host.Services.GetRequiredService<IUnitOfWorkManager>();
            var units = new List<long?>();
            // Two starts in a row: the first overrides the unit with Legal, and the second passes
            // null.
            foreach (var unit in new long?[] { _legal, null })
            {
                // Each start gets its own unit of work. It is completed before the query so that
                // the job row has been saved when its unit is read.
                using var uow = uowManager.Begin();
                // The session and tenant are set as the tenant admin for the duration of the call,
                // as StartAsync does.
                using (_host.Services.GetRequiredService<IAbpSession>().Use(_tenantId, _adminId))
                using (uowManager.Current.SetTenantId(_tenantId))
                {
                    var id = service.StartWorkflow(new StartWorkflow { WorkflowId = workflow, EventId = "A-2", EventName = "Alert 2", EventType = "SosAlert", EventSource = "Sos", OUTreatmentId = unit });
                    await uow.CompleteAsync();
                    units.Add(await _host.ScalarAsync("select \"AssignedOUId\" from \"Workflows\".\"Job\" where \"InstanceId\" = @p", id));
                }
            }

            // Only the start that passed Legal lands there. The next one falls back to the first
            // step's own unit, Compliance.
            Assert.Equal(new long?[] { _legal, _compliance }, units);
        }

        [Fact]
        public async Task A_document_is_validated_published_read_and_exported()
        {
            await SetUpAsync();
            var document = await CreatePublishableDocumentAsync("AML Manual", DateTime.Today.AddDays(10));

            // A new document cannot be published directly, and it still cannot after only being
            // sent to validation.
            Assert.Equal("The document has to be validated before it is published.", await Error(_admin, $"Document/PublishDocument?documentDefinitionId={document}", new { }));
            await Post(_admin, $"Document/SendDocumentToValidate?documentDefinitionId={document}&mandatoryTest=true", new { });
            Assert.Equal("The document has to be validated before it is published.", await Error(_admin, $"Document/PublishDocument?documentDefinitionId={document}", new { }));
            // Validation is what lets the next PublishDocument call succeed.
            await Post(_admin, $"Document/ValidateDocument?documentDefinitionId={document}", new { });
            await Post(_admin, $"Document/PublishDocument?documentDefinitionId={document}", new { });

            // The Legal user finds the document because it was distributed to the Legal unit.
            var mine = (await Post(_bruno, "Document/FindDocuments", new { maxResultCount = 10, sorting = "Id", filter = "AML Manual" }))["items"].Single();
            Assert.Equal("Published", (string)mine["statusNameTranslated"]);
            var read = await Post(_bruno, "Document/ReadDocument", new { id = document, documentId = (long)mine["id"], lang = "en" });
            // Reading returns a URL that opens the document in view mode.
            Assert.Contains("mode=view", (string)read["documentDefinition"]["urlOpen"]);
            var question = mine["userTests"].Single();
            var right = question["documentTestQuestionDefinition"]["answers"].Single(x => (bool)x["isCorrect"]);
            // Answering the only question with its correct answer moves the user's copy from
            // Published to Read.
            await Post(_bruno, $"Document/SaveAssessment?documentId={mine["id"]}", new[] { new { userTestId = (long)question["id"], answerSelectedId = (long)right["id"] } });
            Assert.Equal("Read", (string)(await Post(_bruno, "Document/FindDocuments", new { maxResultCount = 10, sorting = "Id", filter = "AML Manual" }))["items"].Single()["statusNameTranslated"]);

            // The export comes back as a file token. The bytes are opened as an XLSX workbook, and
            // the document is expected in row 1 of the first sheet.
            var sheet = new XSSFWorkbook(new MemoryStream(File(await Post(_admin, "Document/FindDocumentDefinitionsToExcel", new { sorting = "Name", filter = "AML Manual", typeId = 0 })))).GetSheetAt(0);
            Assert.Equal("AML Manual", sheet.GetRow(1).GetCell(0).StringCellValue);
            Assert.Equal(1, sheet.GetRow(1).GetCell(10).NumericCellValue);
            Assert.Equal(1, sheet.GetRow(1).GetCell(11).NumericCellValue);
        }

        [Fact]
        public async Task The_editor_saves_a_documents_file_and_a_user_of_another_tenant_cannot()
        {
            await SetUpAsync();
            var document = await CreatePublishableDocumentAsync("Onboarding guide", DateTime.Today.AddDays(10));
            Assert.Equal("El documento ha sido guardado con éxito!", await SaveDocumentAsync(_admin, document));
            // Compares a hash of the DocumentId column instead of the column itself. An unchanged
            // hash later shows the refused save left the file reference alone.
            const string file = "select hashtext(\"DocumentId\"::text) from \"Documents\".\"DocumentDefinition\" where \"Id\" = @p";
            var saved = await _host.ScalarAsync(file, document);

            // An empty tenancy name logs in as the host admin, who is allowed to create tenants
            // and set their features.
            var host = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "");
            // The tenancy name is new on each run, so the tenant creation never hits an existing
            // name.
            var name = "docs" + Guid.NewGuid().ToString("N").Substring(0, 6);
            ComplianceHostFixture.Success(await _host.PostAsync(Api + "Tenant/CreateTenant", new { tenancyName = name, name, adminName = "Eva", adminSurname = "Diaz", adminEmailAddress = name + "@example.com", adminPassword = Password, isActive = true }, host));
            var other = await _host.LogInAsync("admin", Password, name);
            // The new tenant gets the same documents feature, so only the tenant boundary
            // separates it from the document.
            await _host.EnableFeaturesAsync(await _host.TenantIdAsync(other), host, "App.TFTModule");

            // The other tenant's admin gets the error text back instead of the success text.
            Assert.Equal("Ocurrio un error al intentar guardar el Documento. Por favor intentelo nuevamente!", await SaveDocumentAsync(other, document));
            Assert.Equal(saved, await _host.ScalarAsync(file, document));
        }

        [Fact]
        public async Task On_first_load_a_user_whose_own_grid_setting_sorts_after_a_shared_one_gets_no_default_setting()
        {
            await SetUpAsync();
            // A new grid id on each run keeps configurations from other runs and tests out of the
            // count.
            var grid = "people" + Guid.NewGuid().ToString("N").Substring(0, 6);
            await Post(_bruno, "GridConfig/Create", new { gridID = grid, gridConfigName = "Aaa shared", shared = true });
            await Post(_ana, "GridConfig/Create", new { gridID = grid, gridConfigName = "Zzz mine", shared = false });
            // Counts everything the Compliance user sees for the grid, both the Legal user's
            // shared setting and the user's own.
            var all = (int)(await Get(_ana, $"GridConfig/GetUserConfigs?GridID={grid}&Sorting=GridConfigName&MaxResultCount=1000"))["totalCount"];

            var firstPage = await Get(_ana, $"GridConfig/GetUserConfigs?GridID={grid}&Sorting=GridConfigName&MaxResultCount=1&firstLoad=true");
            // On first load with a page size of 1, the total still covers all of them.
            Assert.Equal(all, (int)firstPage["totalCount"]);
        }

        [Fact]
        public async Task DocumentsJob_expires_the_published_copies_past_their_effective_date()
        {
            await SetUpAsync();
            // The effective date is yesterday, so the published copy is already past it when the
            // job runs.
            var document = await CreatePublishableDocumentAsync("Gift policy", DateTime.Today.AddDays(-1));
            await Post(_admin, $"Document/SendDocumentToValidate?documentDefinitionId={document}", new { });
            await Post(_admin, $"Document/ValidateDocument?documentDefinitionId={document}", new { });
            await Post(_admin, $"Document/PublishDocument?documentDefinitionId={document}", new { });

            var job = _host.Services.GetRequiredService<DocumentsJob>();
            var uowManager = _host.Services.GetRequiredService<IUnitOfWorkManager>();
            using (var uow = uowManager.Begin())
            {
                // DoWorkAsync is not public, so it is found by reflection and invoked with no
                // arguments. The returned object is awaited as a Task inside a unit of work that
                // is completed afterwards.
                await (Task)typeof(DocumentsJob).GetMethod("DoWorkAsync", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(job, null);
                await uow.CompleteAsync();
            }

            var mine = (await Post(_bruno, "Document/FindDocuments", new { maxResultCount = 10, sorting = "Id", filter = "Gift policy" }))["items"].Single();
            // After the job has run, the Legal user's copy shows as expired.
            Assert.Equal("Expired", (string)mine["statusNameTranslated"]);
        }

        private async Task<(string workflow, string first, string second)> CreateWorkflowAsync(string name)
        {
            // With no id given, the call creates a workflow and returns its id.
            var workflow = (string)(await Post(_admin, "Workflow/CreateOrUpdateWorkflow", new { name }))["id"];
            // Both units are added to the workflow before any step is placed in them.
            await Post(_admin, "Workflow/AddOrganizationUnit", new { workflowId = workflow, organizationUnitId = _compliance });
            await Post(_admin, "Workflow/AddOrganizationUnit", new { workflowId = workflow, organizationUnitId = _legal });
            // The first step created becomes the workflow's initial step (the unit deletion test
            // checks this). It expires after 5 days and can be postponed.
            var first = (string)(await Post(_admin, "Workflow/CreateOrUpdateStep", new { workflowId = workflow, name = "Analysis", ouTratamientoId = _compliance, daysToExpiration = 5, canBePosponed = true, assignOption = 0, jobPriority = 0 }))["id"];
            // The second step cannot be postponed, and no expiry is given for it.
            var second = (string)(await Post(_admin, "Workflow/CreateOrUpdateStep", new { workflowId = workflow, name = "Legal opinion", ouTratamientoId = _legal, canBePosponed = false, assignOption = 0, jobPriority = 0 }))["id"];
            return (workflow, first, second);
        }

        /// <summary>
        /// Starts the workflow as the code does for an alert (SosAlertApplicationService), as the
        /// tenant admin, in the Compliance unit.
        /// </summary>
        private async Task<string> StartAsync(string workflow, long? assignedUserId)
        {
            var uowManager = _host.Services.GetRequiredService<IUnitOfWorkManager>();
            // The using declaration keeps the unit of work open until the method returns, so it is
            // completed inside the session and tenant scopes.
            using var uow = uowManager.Begin();
            using (_host.Services.GetRequiredService<IAbpSession>().Use(_tenantId, _adminId))
            using (uowManager.Current.SetTenantId(_tenantId))
            {
                // Returns the new instance's id. A null assignedUserId leaves the first job with
                // no assignee.
                var id = _host.Services.GetRequiredService<WorkflowService>().StartWorkflow(new StartWorkflow
                {
                    WorkflowId = workflow,
                    EventId = "A-1",
                    EventName = "Alert 1",
                    EventType = "SosAlert",
                    EventSource = "Sos",
                    OUTreatmentId = _compliance,
                    AssignedUserId = assignedUserId
                });
                await uow.CompleteAsync();
                return id;
            }
        }

        /// <summary>
        /// A document of a type validated twice, with a test, distributed to the Legal unit.
        /// </summary>
        private async Task<long> CreatePublishableDocumentAsync(string name, DateTime effectiveDate)
        {
            // The admin is the only editor, publisher and validator of the new type, with double
            // validation on.
            await Post(_admin, "Document/CreateOrUpdateDocumentType", new { id = 0, name = name + " type", validationDouble = true, usersEditors = new[] { _adminId }, usersPublishers = new[] { _adminId }, usersValidators = new[] { _adminId } });
            // The type's id is looked up by its name among the first 100 types.
            var type = (await Post(_admin, "Document/GetDocumentTypes", new { maxResultCount = 100 }))["items"].Single(x => (string)x["name"] == name + " type");
            var document = (long)(await Post(_admin, "Document/CreateOrUpdateDocument", new { id = 0, name, descripcion = name, typeId = (long)type["id"], effectiveDate, lang = "en" }))["id"];
            // One question with exactly one correct answer, which the read test looks for with
            // Single.
            await Post(_admin, $"Document/CreateOrUpdateDocumentTestDefinition?documentId={document}", new[] { new { question = "Who reads it?", answers = new[] { new { answer = "Everyone", isCorrect = true }, new { answer = "Nobody", isCorrect = false } } } });
            // Distributed to the Legal unit only, with an empty list of levels.
            await Post(_admin, "Document/CreateOrUpdateDistribution", new { documentId = document, ouId = new[] { _legal }, levelId = new long[0] });
            return document;
        }

        /// <summary>
        /// Posts a file for the document as the document editor does, and returns the answer's text.
        /// </summary>
        private async Task<string> SaveDocumentAsync(string token, long document)
        {
            // The form carries the document id, a file name and three bytes of content as the file
            // part.
            var form = new MultipartFormDataContent { { new StringContent(document.ToString()), "id" }, { new StringContent("guide.docx"), "filename" }, { new ByteArrayContent(new byte[] { 1, 2, 3 }), "content", "guide.docx" } };
            var request = new HttpRequestMessage(HttpMethod.Post, Api + "Document/SaveDocument") { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The raw body text is returned without the Success unwrap, so both the success and
            // the error message can be compared as plain text.
            return await (await _host.CreateClient().SendAsync(request)).Content.ReadAsStringAsync();
        }

        private byte[] File(JToken fileDto)
        {
            // The file token in the response is the key under which the bytes were put in the temp
            // file cache.
            return _host.Services.GetRequiredService<ITempFileCacheManager>().GetFile((string)fileDto["fileToken"]);
        }

        private async Task<JToken> Post(string token, string service, object body) => ComplianceHostFixture.Success(await _host.PostAsync(Api + service, body, token));

        private async Task<JToken> Get(string token, string service) => ComplianceHostFixture.Success(await _host.GetAsync(Api + service, token));

        /// <summary>
        /// Expects a failed response and returns its message text.
        /// </summary>
        private async Task<string> Error(string token, string service, object body) => (string)ComplianceHostFixture.Failure(await _host.PostAsync(Api + service, body, token))["message"];

        /// <summary>
        /// Once: the tenant gets the documents feature (as the host admin sets it), two units and
        /// two users of the Admin role, Ana in Compliance and Bruno in Legal.
        /// </summary>
        private async Task SetUpAsync()
        {
            // Only one caller fills the static fields. Since _admin is assigned last, a non-null
            // value means every id and token is ready.
            await Gate.WaitAsync();
            try
            {
                if (_admin != null)
                {
                    return;
                }

                // The admin's session gives the Default tenant's id and the admin's user id.
                var admin = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
                var session = await _host.SessionAsync(admin);
                _tenantId = (int)session["tenantId"];
                _adminId = (long)session["userId"];

                var uowManager = _host.Services.GetRequiredService<IUnitOfWorkManager>();
                using (var uow = uowManager.Begin())
                {
                    // Sets the tenant for everything created inside, so the users and units belong
                    // to the Default tenant.
                    using (uowManager.Current.SetTenantId(_tenantId))
                    {
                        // Enables the documents feature straight in the repository, as a feature
                        // setting of the tenant.
                        await _host.Services.GetRequiredService<IRepository<TenantFeatureSetting, long>>().InsertAsync(new TenantFeatureSetting(_tenantId, "App.TFTModule", "true"));
                        var units = _host.Services.GetRequiredService<OrganizationUnitManager>();
                        var compliance = new OrganizationUnit(_tenantId, "Compliance");
                        var legal = new OrganizationUnit(_tenantId, "Legal");
                        await units.CreateAsync(compliance);
                        await units.CreateAsync(legal);
                        // Saving here assigns the units their ids, which the user memberships
                        // below need.
                        await uowManager.Current.SaveChangesAsync();
                        _compliance = compliance.Id;
                        _legal = legal.Id;
                        _anaId = await CreateUserAsync("ana", "Ana", "Alvarez", _compliance);
                        _brunoId = await CreateUserAsync("bruno", "Bruno", "Benitez", _legal);
                    }

                    // Completing commits the users, which must be saved before they can log in
                    // over HTTP below.
                    await uow.CompleteAsync();
                }

                _ana = await _host.LogInAsync("ana", Password, "Default");
                _bruno = await _host.LogInAsync("bruno", Password, "Default");
                _admin = admin;
            }
            finally
            {
                Gate.Release();
            }
        }

        private async Task<long> CreateUserAsync(string userName, string name, string surname, long organizationUnitId)
        {
            // The email is built from the user name. The email is marked confirmed and the user
            // active, so the login in SetUpAsync can succeed.
            var user = new User { TenantId = _tenantId, UserName = userName, Name = name, Surname = surname, EmailAddress = userName + "@example.com", IsEmailConfirmed = true, IsActive = true };
            // Hashes the shared password with the ASP.NET Identity hasher, so the normal login
            // checks it.
            user.Password = new PasswordHasher<User>().HashPassword(user, Password);
            // Fills the normalized user name and email that lookups at login search by.
            user.SetNormalizedNames();
            var id = await _host.Services.GetRequiredService<IRepository<User, long>>().InsertAndGetIdAsync(user);
            // Finds the tenant's static Admin role. The caller's tenant scope decides which
            // tenant's role this is.
            var role = await _host.Services.GetRequiredService<IRepository<Role>>().FirstOrDefaultAsync(x => x.Name == StaticRoleNames.Tenants.Admin);
            await _host.Services.GetRequiredService<IRepository<UserRole, long>>().InsertAsync(new UserRole(_tenantId, id, role.Id));
            // Membership in the given unit is what decides the user's inbox and closed jobs in the
            // tests above.
            await _host.Services.GetRequiredService<IRepository<UserOrganizationUnit, long>>().InsertAsync(new UserOrganizationUnit(_tenantId, id, organizationUnitId));
            return id;
        }
    }
}

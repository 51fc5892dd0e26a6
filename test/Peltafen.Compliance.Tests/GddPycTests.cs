/*
 * Runs the Gdd, Repositorio and Pyc application services over HTTP through the shared host
 * fixture, each test making its own uniquely named data because every test in the collection
 * shares one database. Every call goes through Post, Get, Delete or Error, which prefix the
 * service path, use the admin token unless another is given, and assert success or failure. The
 * first AdminAsync call, guarded by a static semaphore, logs in, turns on the Pyc feature, creates
 * an organization unit and a reader user with Pyc read permissions, and caches the results in
 * static fields shared by all tests. ReaderAsync relies on that setup having run first.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Organizations;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.MultiTenancy;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The Gdd jobs (APIs, forms, workflows and their steps, repositories with their columns,
    /// description types and their items) and the Pyc jobs (groups, chapters, publishing, new
    /// versions, reading and assessments) over HTTP, as the Default tenant's admin and a reader.
    /// </summary>
    [Collection("Host")]
    public class GddPycTests
    {
        /// <summary>
        /// Prefix that Post, Get, Delete and Error put before every service path.
        /// </summary>
        private const string Api = "/api/services/app/";
        /// <summary>
        /// One slot, so only one caller at a time can check and run AdminAsync's first-time setup.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Stays null until AdminAsync's setup has committed; it is set together with _readerId and
        /// _ouId.
        /// </summary>
        private static string _adminToken;
        /// <summary>
        /// Set by ReaderAsync on first use and reused after that.
        /// </summary>
        private static string _readerToken;
        /// <summary>
        /// Id of the pycreader user that AdminAsync inserts; FindUsers results are checked against
        /// it.
        /// </summary>
        private static long _readerId;
        /// <summary>
        /// Id of the organization unit AdminAsync creates, sent as oUTratamientoId for workflow
        /// steps.
        /// </summary>
        private static long _ouId;

        /// <summary>
        /// One host and database for every test class in the "Host" collection.
        /// </summary>
        private readonly ComplianceHostFixture _host;

        public GddPycTests(ComplianceHostFixture host)
        {
            _host = host;
        }

        #region Gdd

        [Fact]
        public async Task Apis_are_created_listed_edited_and_deleted()
        {
            var name = Unique("Api");
            var first = (int)(await Post("Gdd/CreateOrUpdateApi", new { empresaId = 1, nombre = name + " one", descripcion = "first", llamadaApi = "/one" }))["id"];
            await Post("Gdd/CreateOrUpdateApi", new { empresaId = 1, nombre = name + " two", descripcion = "second", llamadaApi = "/two" });
            // Reusing the " two" name for the same company is refused even with a different call,
            // so uniqueness is judged by name within the company.
            Assert.Equal("An API with this name already exists for the company.",
                await Error("Gdd/CreateOrUpdateApi", new { empresaId = 1, nombre = name + " two", llamadaApi = "/x" }));

            // No sorting is sent: the list falls back to its default order.
            Assert.Equal(2, (int)(await Post("Gdd/GetApis", new { filter = name }))["totalCount"]);
            // Sending the id updates the first API instead of creating one; renamed to " uno", it
            // is then the only match for that filter.
            await Post("Gdd/CreateOrUpdateApi", new { id = first, empresaId = 1, nombre = name + " uno", llamadaApi = "/uno" });
            Assert.Equal(1, (int)(await Post("Gdd/GetApis", new { filter = name + " uno" }))["totalCount"]);
            Assert.Equal(first, (int)(await Get($"Gdd/GetApiForEdit?Id={first}"))["id"]);

            await Delete($"Gdd/DeleteApi?Id={first}");
            // Error posts by default, so the read is sent as GET explicitly.
            Assert.Equal("The API was not found.", await Error($"Gdd/GetApiForEdit?Id={first}", null, HttpMethod.Get));
        }

        [Fact]
        public async Task Forms_are_kept_per_repository_and_a_repository_in_use_is_not_deleted()
        {
            var name = Unique("Form");
            // A form must name a repository, so one is made first.
            var repositorio = (int)(await Post("Repositorio/CreateOrUpdateRepositorio", new { empresaId = 1, descripcion = name }))["id"];
            var form = (int)(await Post("Gdd/CreateOrUpdateFormulario", new { empresaId = 1, modulo = "People", nombre = name + " a", repositorioId = repositorio }))["id"];
            await Post("Gdd/CreateOrUpdateFormulario", new { empresaId = 1, modulo = "People", nombre = name + " b", repositorioId = repositorio });
            // Updates form "a" into "c" and moves it to another module; the name filter still
            // finds 2 forms.
            await Post("Gdd/CreateOrUpdateFormulario", new { id = form, empresaId = 1, modulo = "Data", nombre = name + " c", repositorioId = repositorio });
            Assert.Equal(2, (int)(await Post("Gdd/GetFormularios", new { filter = name }))["totalCount"]);
            Assert.Equal(1, (int)(await Post("Gdd/GetFormularios", new { filter = name + " c" }))["totalCount"]);
            Assert.Equal(form, (int)(await Get($"Gdd/GetFormularioForEdit?Id={form}"))["id"]);

            // Forms "b" and "c" still point at the repository, so deleting it is refused.
            Assert.Equal("The repository is in use and cannot be deleted.", await Error($"Repositorio/DeleteRepositorio?Id={repositorio}", null, HttpMethod.Delete));
            await Delete($"Gdd/DeleteFormulario?Id={form}");
            // After "c" is deleted, only "b" matches the name.
            Assert.Equal(1, (int)(await Post("Gdd/GetFormularios", new { filter = name }))["totalCount"]);
        }

        [Fact]
        public async Task A_workflow_lists_its_steps_and_deleting_a_step_takes_the_steps_after_it()
        {
            // Ensures the setup, including _ouId, has run before any step input below reads it.
            await AdminAsync();
            var proceso = Unique("Onboarding");
            var workflow = (int)(await Post("Gdd/CreateOrUpdateWorkflow", new { empresaId = 1, proceso }))["id"];
            // Steps chain through pasoAnteriorId: Load comes first, Approve follows Load, Archive
            // follows Approve.
            var load = (int)(await Post("Gdd/CreateOrUpdateWorkflowPaso", new { workflowId = workflow, paso = "Load", oUTratamientoId = _ouId }))["id"];
            var approve = (int)(await Post("Gdd/CreateOrUpdateWorkflowPaso", new { workflowId = workflow, paso = "Approve", pasoAnteriorId = load, oUTratamientoId = _ouId }))["id"];
            var archive = (int)(await Post("Gdd/CreateOrUpdateWorkflowPaso", new { workflowId = workflow, paso = "Archive", pasoAnteriorId = approve, oUTratamientoId = _ouId }))["id"];
            // Renaming Approve with the same previous step keeps the chain order unchanged.
            await Post("Gdd/CreateOrUpdateWorkflowPaso", new { id = approve, workflowId = workflow, paso = "Approve twice", pasoAnteriorId = load, oUTratamientoId = _ouId });

            Assert.Equal(new[] { load, approve, archive }, (await Get($"Gdd/GetWorkflow?Id={workflow}"))["workflowPasos"].Select(x => (int)x["id"]));
            Assert.Equal(approve, (int)(await Get($"Gdd/GetWorkflowPaso?Id={approve}"))["id"]);
            Assert.Equal(1, (int)(await Post("Gdd/GetWorkflows", new { filter = proceso }))["totalCount"]);

            // Deleting Approve also deletes Archive, which follows it, so only Load remains and
            // Archive is then not found.
            await Delete($"Gdd/DeleteWorkflowPaso?Id={approve}");
            // This service answers with the list itself, so the ids are selected straight from the
            // result.
            Assert.Equal(new[] { load }, (await Get($"Gdd/GetWorkflowPasos?Id={workflow}")).Select(x => (int)x["id"]));
            Assert.Equal("The workflow step was not found.", await Error($"Gdd/GetWorkflowPaso?Id={archive}", null, HttpMethod.Get));

            await Delete($"Gdd/DeleteWorkflow?Id={workflow}");
            Assert.Equal("The workflow was not found.", await Error($"Gdd/GetWorkflow?Id={workflow}", null, HttpMethod.Get));
        }

        [Fact]
        public async Task A_repository_has_columns_and_description_types_have_items()
        {
            var title = Unique("Civil status");
            var tipo = (int)(await Post("Repositorio/CreateOrUpdateTipoDescripcion", new { empresaId = 1, titulo = title }))["id"];
            // The second type is renamed to " bis" below, yet it still starts with the title, so
            // the title filter later finds 2 types.
            var other = (int)(await Post("Repositorio/CreateOrUpdateTipoDescripcion", new { empresaId = 1, titulo = title + " 2" }))["id"];
            await Post("Repositorio/CreateOrUpdateTipoDescripcion", new { id = other, empresaId = 1, titulo = title + " bis" });
            var single = (int)(await Post("Repositorio/CreateOrUpdateItemDescripcion", new { tipoDescripcionId = tipo, leyenda = "Single", abreviatura = "S" }))["id"];
            var married = (int)(await Post("Repositorio/CreateOrUpdateItemDescripcion", new { tipoDescripcionId = tipo, leyenda = "Married", abreviatura = "M" }))["id"];
            // A legend already used in the same type is refused even without an abbreviation.
            Assert.Equal("An item with this legend already exists in the description type.",
                await Error("Repositorio/CreateOrUpdateItemDescripcion", new { tipoDescripcionId = tipo, leyenda = "Married" }));
            // Renaming Single to Unmarried updates it in place, so the type keeps 2 items.
            await Post("Repositorio/CreateOrUpdateItemDescripcion", new { id = single, tipoDescripcionId = tipo, leyenda = "Unmarried", abreviatura = "U" });
            Assert.Equal(2, (int)(await Post("Repositorio/GetItemsDescripcion", new { tipoDescripcionId = tipo }))["totalCount"]);
            Assert.Equal(single, (int)(await Get($"Repositorio/GetItemDescripcionForEdit?Id={single}"))["id"]);
            Assert.Equal(title + " bis", (string)(await Get($"Repositorio/GetTipoDescripcionForEdit?Id={other}"))["tipoDescripcion"]["titulo"]);
            Assert.Equal(2, (int)(await Post("Repositorio/GetTiposDescripcion", new { filter = title }))["totalCount"]);
            // The "items" path picks the list out of the paged result.
            Assert.Contains(await Get("Repositorio/GetTiposDescripcionPorEmpresa?empresaId=1", "items"), x => (int)x["id"] == tipo);

            var name = Unique("Customers");
            var repositorio = (int)(await Post("Repositorio/CreateOrUpdateRepositorio", new { empresaId = 1, descripcion = name }))["id"];
            // A column of data type 0 with information type 0 needs a length, from 1 to 4000 per
            // the rule test.
            var nombre = (int)(await Post("Repositorio/CreateOrUpdateRepositorioColumna", new { repositorioId = repositorio, titulo = "Name", tipoDato = 0, tipoInformacion = 0, longitudCaracter = 100 }))["id"];
            var estado = (int)(await Post("Repositorio/CreateOrUpdateRepositorioColumna", new { repositorioId = repositorio, titulo = "Civil status", tipoDescripcionId = tipo, tipoDato = 2 }))["id"];
            await Post("Repositorio/CreateOrUpdateRepositorioColumna", new { id = nombre, repositorioId = repositorio, titulo = "Full name", tipoDato = 0, tipoInformacion = 0, longitudCaracter = 200 });
            await Post("Repositorio/CreateOrUpdateRepositorio", new { id = repositorio, empresaId = 1, descripcion = name + " bis" });

            var edit = await Get($"Repositorio/GetRepositorioForEdit?Id={repositorio}");
            Assert.Equal(name + " bis", (string)edit["repositorio"]["descripcion"]);
            // Sorted by id so the check does not depend on the order the answer lists columns in.
            Assert.Equal(new[] { nombre, estado }, edit["columnas"].Select(x => (int)x["id"]).OrderBy(x => x));
            Assert.Equal(estado, (int)(await Get($"Repositorio/GetRepositorioColumnaForEdit?Id={estado}"))["id"]);
            Assert.Equal(repositorio, (int)(await Get($"Repositorio/GetRepositorio?Id={repositorio}"))["id"]);
            // The name contains a space, so it is escaped for the query string.
            Assert.Single(await Get($"Repositorio/GetRepositorios?EmpresaId=1&Filter={Uri.EscapeDataString(name)}", "items"));

            // A type that a column uses stays; one with only items goes with its items.
            Assert.Equal("The description type is in use and cannot be deleted.", await Error($"Repositorio/DeleteTipoDescripcion?Id={tipo}", null, HttpMethod.Delete));
            // The order matters: the item goes alone, then the column that uses the type goes, so
            // the type is free to be deleted.
            await Delete($"Repositorio/DeleteItemDescripcion?Id={married}");
            await Delete($"Repositorio/DeleteRepositorioColumna?Id={estado}");
            // Deleting the type also removes its remaining item, Single, which is then not found.
            await Delete($"Repositorio/DeleteTipoDescripcion?Id={tipo}");
            Assert.Equal("The description item was not found.", await Error($"Repositorio/DeleteItemDescripcion?Id={single}", null, HttpMethod.Delete));
            await Delete($"Repositorio/DeleteRepositorio?Id={repositorio}");
            Assert.Equal("The repository was not found.", await Error($"Repositorio/GetRepositorio?Id={repositorio}", null, HttpMethod.Get));
        }

        [Fact]
        public async Task A_column_s_data_type_rules_are_checked()
        {
            // Unique names keep repeated runs clear of the name-uniqueness rules.
            var repositorio = (int)(await Post("Repositorio/CreateOrUpdateRepositorio", new { empresaId = 1, descripcion = Unique("Rules") }))["id"];
            var tipo = (int)(await Post("Repositorio/CreateOrUpdateTipoDescripcion", new { empresaId = 1, titulo = Unique("Kind") }))["id"];

            // Data type 1 is refused together with a description type.
            Assert.Equal("A column with a description type must be of the description data type.",
                await Error("Repositorio/CreateOrUpdateRepositorioColumna", new { repositorioId = repositorio, titulo = "A", tipoDescripcionId = tipo, tipoDato = 1 }));
            // Data type 1 without a precision is refused.
            Assert.Equal("Enter the numeric column's precision.",
                await Error("Repositorio/CreateOrUpdateRepositorioColumna", new { repositorioId = repositorio, titulo = "A", tipoDato = 1 }));
            // A scale equal to the precision, 10 and 10, is refused; 10 and 9 is accepted below.
            Assert.Equal("Enter a scale lower than the precision.",
                await Error("Repositorio/CreateOrUpdateRepositorioColumna", new { repositorioId = repositorio, titulo = "A", tipoDato = 1, precision = 10, escala = 10 }));
            // Data type 0 with information type 0 and no length falls outside the 1 to 4000 range.
            Assert.Equal("Enter a length from 1 to 4000.",
                await Error("Repositorio/CreateOrUpdateRepositorioColumna", new { repositorioId = repositorio, titulo = "A", tipoDato = 0, tipoInformacion = 0 }));
            await Post("Repositorio/CreateOrUpdateRepositorioColumna", new { repositorioId = repositorio, titulo = "A", tipoDato = 1, precision = 10, escala = 9 });
            // The title "A" is refused even with a different precision and scale, so titles are
            // unique within a repository.
            Assert.Equal("A column with this title already exists in the repository.",
                await Error("Repositorio/CreateOrUpdateRepositorioColumna", new { repositorioId = repositorio, titulo = "A", tipoDato = 1, precision = 5, escala = 0 }));
        }

        [Fact]
        public async Task Gdd_items_without_their_required_fields_are_refused()
        {
            // A company id of 0 counts as no company chosen.
            Assert.Equal("Choose a company.", await Error("Gdd/CreateOrUpdateApi", new { empresaId = 0, nombre = "A", llamadaApi = "/a" }));
            Assert.Equal("Enter the API's call.", await Error("Gdd/CreateOrUpdateApi", new { empresaId = 1, nombre = "A" }));
            Assert.Equal("Choose the form's repository.", await Error("Gdd/CreateOrUpdateFormulario", new { empresaId = 1, modulo = "People", nombre = "A" }));
            Assert.Equal("Enter the workflow's process.", await Error("Gdd/CreateOrUpdateWorkflow", new { empresaId = 1, proceso = "" }));
            // The missing-name message comes back even though this test creates no workflow 1 or
            // unit 1.
            Assert.Equal("Enter the step's name.", await Error("Gdd/CreateOrUpdateWorkflowPaso", new { workflowId = 1, oUTratamientoId = 1 }));
            Assert.Equal("Enter the description type's title.", await Error("Repositorio/CreateOrUpdateTipoDescripcion", new { empresaId = 1 }));
            Assert.Equal("The API was not found.", await Error("Gdd/DeleteApi?Id=999999", null, HttpMethod.Delete));
        }

        #endregion

        #region Pyc

        [Fact]
        public async Task Groups_are_created_renamed_and_deleted()
        {
            var name = Unique("Policies");
            // Groups are created without an id; their ids are read back from the table by name.
            await Post("Pyc/CreateOrUpdatePycGroup", new { name, descripcion = "first" });
            await Post("Pyc/CreateOrUpdatePycGroup", new { name = name + " 2", descripcion = "second" });
            // Reusing an existing name on create is refused.
            Assert.Equal("A group with this name already exists.", await Error("Pyc/CreateOrUpdatePycGroup", new { name }));

            var id = await GroupIdAsync(name);
            // Sending the id renames the same group, and a lookup by the new name finds the same
            // id.
            await Post("Pyc/CreateOrUpdatePycGroup", new { id, name = name + " bis", descripcion = "renamed" });
            Assert.Equal(id, await GroupIdAsync(name + " bis"));
            Assert.Contains(await Get("Pyc/GetPycGroupsForAdmin", "items"), x => (long)x["id"] == id);

            await Delete($"Pyc/DeletePycGroup?Id={id}");
            // After deletion the group leaves the general list, and a second delete reports it
            // missing.
            Assert.DoesNotContain(await Get("Pyc/GetPycGroups", "items"), x => (long)x["id"] == id);
            Assert.Equal("The group was not found.", await Error($"Pyc/DeletePycGroup?Id={id}", null, HttpMethod.Delete));
        }

        [Fact]
        public async Task A_chapter_needs_a_title_and_a_free_sequence_and_publishes_once()
        {
            var group = await CreateGroupAsync();
            // Two chapters take sequences 1 and 2; the second, "Gifts", is later renamed and
            // deleted.
            var chapter = await CreateChapterAsync(group, 1, "Code of conduct");
            var draft = await CreateChapterAsync(group, 2, "Gifts");

            // An empty name fails validation, so FailureText returns the validation details, which
            // name the property.
            Assert.Contains("Name", await Error("Pyc/CreateOrUpdatePycChapter", ChapterInput(group, 3, "")));
            Assert.Equal("The chapter's sequence must be 1 or more.", await Error("Pyc/CreateOrUpdatePycChapter", ChapterInput(group, 0, "Zero")));
            // Sequence 2 is already used by the "Gifts" chapter.
            Assert.Equal("Another chapter of the group already uses this sequence.", await Error("Pyc/CreateOrUpdatePycChapter", ChapterInput(group, 2, "Other")));
            // Sequence 3 is free, but the name "Gifts" is taken in the group.
            Assert.Equal("A chapter with this name already exists in the group.", await Error("Pyc/CreateOrUpdatePycChapter", ChapterInput(group, 3, "Gifts")));

            // Passing the draft's id updates it to sequence 4 with a new name, so the sorted list
            // shows the first chapter, then the draft.
            await Post("Pyc/CreateOrUpdatePycChapter", ChapterInput(group, 4, "Gifts and hospitality", draft));
            var chapters = await Post("Pyc/FindPycChapters", new { pycGroupId = group, sorting = "ChapterSequence" });
            Assert.Equal(new[] { "Code of conduct", "Gifts and hospitality" }, chapters["items"].Select(x => (string)x["actualDocumentDefinition"]["name"]));
            Assert.Equal("admin", (string)chapters["items"][0]["documentType"]["usersPublishers"][0]["userName"]);

            await Post("Pyc/PublishChapter", new { id = chapter });
            // A second publish of the same chapter is refused; the message is matched without
            // regard to case.
            Assert.Contains("already published", await Error("Pyc/PublishChapter", new { id = chapter }), StringComparison.OrdinalIgnoreCase);
            // The draft was never published, so it can be deleted.
            await Delete($"Pyc/DeletePycChapter?Id={draft}");
            Assert.Equal("The chapter was not found.", await Error($"Pyc/DeletePycChapter?Id={draft}", null, HttpMethod.Delete));
        }

        [Fact]
        public async Task A_reader_reads_a_published_chapter_and_finalizes_it_with_the_assessment()
        {
            var group = await CreateGroupAsync();
            var chapter = await CreateChapterAsync(group, 1, "Anti-bribery");
            // This chapter stays unpublished, so the reader sees a single chapter in the group.
            await CreateChapterAsync(group, 2, "Not yet published");
            await Post("Pyc/PublishChapter", new { id = chapter });

            var reader = await ReaderAsync();
            // The reader lacks the admin permission, and the error names it.
            Assert.Contains("PycModule.Administrator", await Error("Pyc/GetPycGroupsForAdmin", null, HttpMethod.Get, reader));
            // Named argument because Get's second parameter is the result path.
            var read = await Get($"Pyc/GetPycGroupForRead?Id={group}", token: reader);
            var published = Assert.Single(read["chapters"]);
            Assert.Equal("Not started", (string)published["statusNameTranslated"]);
            Assert.Contains(await Get("Pyc/GetPycGroupsForRead", "items", reader), x => (long)x["id"] == group);

            // Id of the published version, used for reading and later as the base of a new
            // version.
            var definition = (long)published["publishedDocumentDefinition"]["id"];
            Assert.Equal("Anti-bribery", (string)(await Post("Pyc/ReadDocument", new { id = definition, lang = "es" }, reader))["documentDefinition"]["name"]);

            // The reader's own record for the chapter; posting an empty answer list to it
            // finalizes the reading.
            var record = (long)published["userPublishedChapterRelationship"][0]["id"];
            await Post($"Pyc/SaveAssessment?pycUserChapterId={record}", new object[0], reader);
            Assert.Equal("Finalized", (string)(await Get($"Pyc/GetPycGroupForRead?Id={group}", token: reader))["chapters"][0]["statusNameTranslated"]);
            // An unknown record id is refused with the not-found message.
            Assert.Equal("The chapter was not found.", await Error("Pyc/SaveAssessment?pycUserChapterId=999999", new object[0], HttpMethod.Post, reader));

            // The admin's figures count the reader who finalized the published version.
            var found = await Post("Pyc/FindPycChapters", new { pycGroupId = group });
            Assert.Equal(1, (int)found["items"].Single(x => (long)x["id"] == chapter)["usersWhoConfirmedReading"]);
            // The "reader" filter matches the pycreader user created by AdminAsync.
            Assert.Contains(await Post("Pyc/FindUsers", new { filter = "reader", permissionRequired = 1 }, path: "items"), x => (long)x["userId"] == _readerId);

            // A newly published version is unread: the finalized record of the old one no longer counts.
            var second = (long)(await Post("Pyc/NewChapterVersion", new { pycChapterId = chapter, documentDefinitionId = definition, newEffectiveDate = DateTime.Now.AddDays(5) }))["actualDocumentDefinition"]["id"];
            await Post($"Document/SendDocumentToValidate?documentDefinitionId={second}", null);
            await Post($"Document/ValidateDocument?documentDefinitionId={second}", null);
            await Post($"Pyc/PublishGroup?pycGroupId={group}", null);
            // The reader's status falls back to Not started for the new version, and the admin's
            // count drops to 0.
            Assert.Equal("Not started", (string)(await Get("Pyc/GetPycGroupsForRead", "items", reader)).Single(x => (long)x["id"] == group)["chapters"][0]["statusNameTranslated"]);
            Assert.Equal(0, (int)(await Get("Pyc/GetPycGroupsForAdmin", "items")).Single(x => (long)x["id"] == group)["usersWhoConfirmedReading"]);
        }

        [Fact]
        public async Task A_new_version_is_validated_and_published_with_its_group()
        {
            var group = await CreateGroupAsync();
            var chapter = await CreateChapterAsync(group, 1, "Data protection");
            // The chapter is neither published nor validated yet, so publishing the group finds
            // nothing ready.
            Assert.Equal("The group has no chapters ready to publish.", await Error($"Pyc/PublishGroup?pycGroupId={group}", null));
            await Post("Pyc/PublishChapter", new { id = chapter });
            var first = (long)(await Post("Pyc/FindPycChapters", new { pycGroupId = group }))["items"][0]["publishedDocumentDefinition"]["id"];

            var version = await Post("Pyc/NewChapterVersion", new { pycChapterId = chapter, documentDefinitionId = first, newEffectiveDate = DateTime.Now.AddDays(5) });
            var second = (long)version["actualDocumentDefinition"]["id"];
            // The first published definition was version 1, so the new one is version 2.
            Assert.Equal(2, (int)version["actualDocumentDefinition"]["version"]);
            await Post($"Document/SendDocumentToValidate?documentDefinitionId={second}", null);
            await Post($"Document/ValidateDocument?documentDefinitionId={second}", null);

            await Post($"Pyc/PublishGroup?pycGroupId={group}", null);
            var published = (await Post("Pyc/FindPycChapters", new { pycGroupId = group }))["items"][0]["publishedDocumentDefinition"];
            // Publishing the group switches the chapter's published definition to the validated
            // new version.
            Assert.Equal(second, (long)published["id"]);
            Assert.Equal("The chapter was not found.", await Error("Pyc/NewChapterVersion", new { pycChapterId = 999999, documentDefinitionId = second, newEffectiveDate = DateTime.Now.AddDays(5) }));
        }

        #endregion

        private static string Unique(string name)
        {
            // Six hex characters of a new GUID keep names apart across tests and runs that share
            // the database.
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// An id of 0 creates a chapter, any other id updates it; the effective date is set two
        /// days ahead.
        /// </summary>
        private static object ChapterInput(long group, int sequence, string name, long id = 0)
        {
            return new
            {
                id,
                pycGroupId = group,
                chapterSequence = sequence,
                name,
                descripcion = name,
                effectiveDate = DateTime.Now.AddDays(2),
                chapterPermissions = new[] { new { userId = 2, userDocumentTypePermission = 2 } }
            };
        }

        /// <summary>
        /// Creates a group under a unique name and reads its id back by that name.
        /// </summary>
        private async Task<long> CreateGroupAsync()
        {
            var name = Unique("Group");
            await Post("Pyc/CreateOrUpdatePycGroup", new { name, descripcion = name });
            return await GroupIdAsync(name);
        }

        private async Task<long> GroupIdAsync(string name)
        {
            // The create answers before the group is saved, so its id is read from the table.
            var uowManager = _host.Services.GetRequiredService<IUnitOfWorkManager>();
            using var uow = uowManager.Begin();
            // The tenant filter is turned off so the Default tenant's group is found in this
            // tenantless unit of work; Single fails on no match or on several, which is why names
            // are unique.
            using var filter = uowManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant);
            var id = _host.Services.GetRequiredService<IRepository<Pyc.Core.PycGroup, long>>().GetAll().Where(x => x.Name == name).Select(x => x.Id).Single();
            await uow.CompleteAsync();
            return id;
        }

        private async Task<long> CreateChapterAsync(long group, int sequence, string name)
        {
            return (long)(await Post("Pyc/CreateOrUpdatePycChapter", ChapterInput(group, sequence, name)))["id"];
        }

        private async Task<JToken> Post(string service, object body, string token = null, string path = null)
        {
            // The null-coalescing operator only awaits AdminAsync when no token is given.
            var result = ComplianceHostFixture.Success(await _host.PostAsync(Api + service, body, token ?? await AdminAsync()));
            // A path selects one field of the result; without it the whole result is returned.
            return path == null ? result : result[path];
        }

        private async Task<JToken> Get(string service, string path = null, string token = null)
        {
            var result = ComplianceHostFixture.Success(await _host.GetAsync(Api + service, token ?? await AdminAsync()));
            return path == null ? result : result[path];
        }

        /// <summary>
        /// Deletes always run as the admin and must succeed.
        /// </summary>
        private async Task Delete(string service) => ComplianceHostFixture.Success(await _host.SendAsync(HttpMethod.Delete, Api + service, null, await AdminAsync()));

        /// <summary>
        /// Sends by POST as the admin unless told otherwise and returns the validation details or
        /// the message of the expected failure.
        /// </summary>
        private async Task<string> Error(string service, object body, HttpMethod method = null, string token = null) =>
            ComplianceHostFixture.FailureText(await _host.SendAsync(method ?? HttpMethod.Post, Api + service, body, token ?? await AdminAsync()));

        private async Task<string> ReaderAsync()
        {
            // The reader user only exists once AdminAsync's setup has run, so that comes before
            // the login.
            await AdminAsync();
            // The login runs on the first call; later calls reuse the cached token.
            return _readerToken ??= await _host.LogInAsync("pycreader", ComplianceHostFixture.AdminPassword, "Default");
        }

        /// <summary>
        /// Logs in as the tenant admin once. Before that, as the host admin would, the tenant gets
        /// the Pyc feature (off by default) and a unit to handle workflow steps, and a second user
        /// who may read Pyc's chapters joins the tenant (before any chapter is published to it).
        /// </summary>
        private async Task<string> AdminAsync()
        {
            // Waits for the single slot so two callers cannot both see a null token and both run
            // the setup.
            await Gate.WaitAsync();
            try
            {
                if (_adminToken == null)
                {
                    var token = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
                    // The tenant id comes from the session of the freshly issued token.
                    var tenantId = await _host.TenantIdAsync(token);
                    var uowManager = _host.Services.GetRequiredService<IUnitOfWorkManager>();
                    using (var uow = uowManager.Begin())
                    {
                        // Runs the feature change, the unit creation and the user insert under the
                        // tenant, so they belong to it.
                        using (uowManager.Current.SetTenantId(tenantId))
                        {
                            await _host.Services.GetRequiredService<TenantManager>().SetFeatureValueAsync(tenantId, "App.PycModule", "true");
                            var unit = new OrganizationUnit(tenantId, "Gdd steps");
                            await _host.Services.GetRequiredService<OrganizationUnitManager>().CreateAsync(unit);
                            _ouId = unit.Id;

                            var reader = new User { TenantId = tenantId, UserName = "pycreader", Name = "Rita", Surname = "Reader", EmailAddress = "pycreader@default.com", IsEmailConfirmed = true, IsActive = true };
                            // Hashes the shared test password so the reader can log in with it.
                            reader.Password = new PasswordHasher<User>().HashPassword(reader, ComplianceHostFixture.AdminPassword);
                            // Fills the normalized user name and email that lookups by name use.
                            reader.SetNormalizedNames();
                            var users = _host.Services.GetRequiredService<IRepository<User, long>>();
                            _readerId = await users.InsertAndGetIdAsync(reader);
                            var permissions = _host.Services.GetRequiredService<IRepository<UserPermissionSetting, long>>();
                            // Grants the Pyc module permission and its reader permission, one row
                            // each.
                            foreach (var permission in new[] { "PycModule", "PycModule.Reader" })
                            {
                                await permissions.InsertAsync(new UserPermissionSetting { TenantId = tenantId, UserId = _readerId, Name = permission, IsGranted = true });
                            }
                        }

                        // Commits the unit of work; without this the feature, unit, user and
                        // permissions are not saved.
                        await uow.CompleteAsync();
                    }

                    // The token is only cached after the commit, so if setup throws, the next call
                    // runs the whole setup again.
                    _adminToken = token;
                }

                return _adminToken;
            }
            finally
            {
                // Released in finally so a failing setup does not block every later caller.
                Gate.Release();
            }
        }
    }
}

/*
 * Drives the data capture, dynamic form and risk matrix application services end to end over HTTP
 * as the Default tenant's admin. Each test creates its own records under names made unique by a
 * GUID suffix, so repeated runs and other tests never collide on the duplicate-name checks they
 * assert. Calls go through Post and Get, which unwrap a success answer through the host fixture,
 * or through Error and GetError, which return the failure text. All four prefix the
 * application-service route and attach a token that TenantAdminAsync fetches once and caches
 * statically. The capture endpoint differs: Import sends its own PUT and returns the status code
 * with the parsed body, so tests can check codes and details.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// Peltafen.Compliance.Application's data capture (plain-text and API import configurations, the capture API), dynamic
    /// forms, risk matrices with their batch configs and the risk dashboard, over HTTP as the
    /// Default tenant's admin.
    /// </summary>
    [Collection("Host")]
    public class DataCaptureTests
    {
        /// <summary>
        /// Prefix of every application-service route; the capture endpoint used by Import lies
        /// outside it and is written in full there.
        /// </summary>
        private const string Api = "/api/services/app/";
        /// <summary>
        /// Static because xUnit builds a new instance of the class for each test; TenantAdminAsync
        /// fills it on first use, so the whole run logs in once.
        /// </summary>
        private static string _token;

        /// <summary>
        /// Shared through the "Host" collection, so every test here talks to the same running host
        /// and database.
        /// </summary>
        private readonly ComplianceHostFixture _host;

        public DataCaptureTests(ComplianceHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task Plain_text_import_configurations_are_created_listed_edited_and_deleted()
        {
            var name = Unique("Countries");
            // Format 1 is sent with a separator flag, a starting row and a mapping by column
            // index. Its name is reused below for the duplicate check, and its id for the delete
            // checks.
            var withSeparators = await Post("DataCapture/CreateOrUpdatePlainTextImportConfiguration", new
            {
                name,
                repositoryName = "Commons.Pais",
                sourceFileName = "countries.csv",
                importConfiguration = new { format = 1, commaSeparator = true, fromRow = 2, columnMappings = new[] { new { columnName = "Name", origin = new { index = 0 } } } },
                schedule = new { isActive = true, scheduleKind = 0, hour = 3, minute = 30 }
            });
            // Format 0 is sent with a mapping by start position and length, the other shape of
            // origin, so both shapes are saved and read back.
            var fixedLength = await Post("DataCapture/CreateOrUpdatePlainTextImportConfiguration", new
            {
                name = name + " fixed",
                repositoryName = "Commons.Pais",
                sourceFileName = "countries.txt",
                importConfiguration = new { format = 0, columnMappings = new[] { new { columnName = "Name", origin = new { from = 0, length = 20 } } } }
            });
            // The create answer echoes the saved configuration, so the schedule and the nested
            // origin are checked without a second request.
            Assert.True((bool)withSeparators["schedule"]["isActive"]);
            Assert.Equal(20, (int)fixedLength["importConfiguration"]["columnMappings"][0]["origin"]["length"]);

            // Passing the id turns the call into an update; the new name and source file then show
            // up in the repository's list.
            await Post("DataCapture/CreateOrUpdatePlainTextImportConfiguration", new { id = (long)fixedLength["id"], name = name + " v2", repositoryName = "Commons.Pais", sourceFileName = "v2.txt", importConfiguration = new { format = 0 } });
            Assert.Contains(await ListPlainText(), x => (string)x["name"] == name + " v2" && (string)x["sourceFileName"] == "v2.txt");

            // Reusing the first name without an id is refused even though the format differs, so
            // names are unique regardless of format.
            Assert.Equal("An import configuration with this name already exists.",
                await Error("DataCapture/CreateOrUpdatePlainTextImportConfiguration", new { name, repositoryName = "Commons.Pais", importConfiguration = new { format = 1 } }));

            await Post("DataCapture/DeleteImportConfiguration", new { id = (long)withSeparators["id"] });
            Assert.DoesNotContain(await ListPlainText(), x => (string)x["name"] == name);
            // A second delete of the same id fails with a message that embeds the id.
            Assert.Equal($"The import configuration {withSeparators["id"]} was not found.", await Error("DataCapture/DeleteImportConfiguration", new { id = (long)withSeparators["id"] }));
        }

        [Fact]
        public async Task Api_import_configurations_give_their_json_and_documentation_files()
        {
            var name = Unique("Descriptives");
            // Maps the incoming texts "low" and "bajo" to the stored option value "1" of the
            // repository's RiskLevel column.
            await Post("DataCapture/CreateOrUpdateApiImportConfiguration", new
            {
                name,
                repositoryName = "Commons.Descriptive",
                importConfiguration = new { columnMappings = new[] { new { columnName = "RiskLevel", optionsMappings = new[] { new { value = "1", inputValues = new[] { "low", "bajo" } } } } } }
            });
            // Filtering by the unique name makes Single hold even when many configurations exist.
            var item = (await Post("DataCapture/GetApiImportConfigurationForList", new { maxResultCount = 100, filter = name }))["items"].Single();
            var id = (long)item["id"];

            // The update sends an empty mapping list, which the option check below depends on.
            await Post("DataCapture/CreateOrUpdateApiImportConfiguration", new { id, name = name + " v2", repositoryName = "Commons.Descriptive", importConfiguration = new { columnMappings = new object[0] } });
            Assert.Equal(name + " v2", (string)(await Get($"DataCapture/GetApiImportConfigurationForEdit?id={id}"))["item"]["name"]);
            // Option mappings are only ever added, so the first save's stay.
            Assert.Equal(new[] { "low", "bajo" }, (await Get("DataCapture/GetRepositoryColumnOptionsMappings?repositoryName=Commons.Descriptive&columnName=RiskLevel"))
                .Single(x => (string)x["value"] == "1")["inputValues"].Select(x => (string)x));

            // The renamed configuration ends in " v2" and the JSON file name ends in "-v2.json",
            // so the file is named after the current name, not the first one.
            var json = await Get($"DataCapture/GetApiImportConfigurationJsonFileDto?id={id}");
            Assert.EndsWith("-v2.json", (string)json["fileName"]);
            // The token names a temporary file; the customer test below downloads such a file
            // through the fixture.
            Assert.False(string.IsNullOrEmpty((string)json["fileToken"]));
            var doc = await Get($"DataCapture/GetApiImportConfigurationDocFileDto?id={id}");
            Assert.Equal("application/pdf", (string)doc["fileType"]);

            // An empty name is refused with a validation message that mentions the Name field.
            Assert.Contains("Name", await Error("DataCapture/CreateOrUpdateApiImportConfiguration", new { name = "", repositoryName = "Commons.Descriptive", importConfiguration = new { } }));
            // API configurations have their own delete endpoint; its not-found message matches the
            // plain-text one.
            await Post("DataCapture/DeleteImportConfigurationApi", new { id });
            Assert.Equal("The import configuration " + id + " was not found.", await Error("DataCapture/DeleteImportConfigurationApi", new { id }));
        }

        [Fact]
        public async Task The_capture_api_answers_a_wrong_document_with_its_error_code()
        {
            var name = Unique("Descriptives api");
            // A configuration with no mappings over a repository whose RiskLevel column has
            // options, as the third import needs.
            await Post("DataCapture/CreateOrUpdateApiImportConfiguration", new { name, repositoryName = "Commons.Descriptive", importConfiguration = new { columnMappings = new object[0] } });

            // A document without an item property is refused with 400 before the configuration is
            // looked up.
            var (status, error) = await Import(new { configurationName = name });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("The document has no item property.", (string)error["message"]);

            (status, error) = await Import(new { configurationName = "nope " + name, item = new { } });
            // An unknown configuration name is also a 400, and the message quotes the name back.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal($"No API import configuration is named 'nope {name}'.", (string)error["message"]);

            // The descriptive's RiskLevel has options and its configuration maps none: the first
            // import invalidates the configuration and says why.
            (status, error) = await Import(new { configurationName = name, item = new { description = "x" } });
            // Invalidation answers 409 with a machine-readable code plus per-problem details, not
            // just a message.
            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Equal("ConfigurationInvalidated", (string)error["code"]);
            Assert.Contains("has options, but the configuration maps none", (string)error["details"][0]["message"]);
            // The list then reports isValid false, so the invalidation is saved, not only
            // reported.
            Assert.False((bool)(await Post("DataCapture/GetApiImportConfigurationForList", new { maxResultCount = 100, filter = name }))["items"].Single()["isValid"]);
        }

        [Fact]
        public async Task The_capture_api_takes_a_valid_customer_past_its_checks_and_refuses_an_empty_identification()
        {
            // A fresh identification type; its id becomes the stored value that the input text
            // "DNI" maps to.
            var dni = (long)(await Post("People/CreateOrUpdateIdentificationType", new { name = Unique("DNI") }))["id"];
            var name = Unique("Clientes API");
            // One column is mapped through options and another through a constant value, covering
            // both kinds of mapping.
            await Post("DataCapture/CreateOrUpdateApiImportConfiguration", new
            {
                name,
                repositoryName = "People.Customer",
                importConfiguration = new { columnMappings = new object[] {
                    new { columnName = "IdentificationTypeId", optionsMappings = new[] { new { value = dni.ToString(), inputValues = new[] { "DNI" } } } },
                    new { columnName = "PersonType", constantValue = "1" } } }
            });

            // The upsert runs only against SQL Server (README): past every check, it fails on
            // PostgreSQL's connection string.
            var (status, error) = await Import(new { configurationName = name, item = new { identification = "20999888", identificationTypeId = "DNI", name = "Juan Perez", personType = "1" } });
            // A 500 from the database connection proves the item passed mapping and validation; a
            // rejected item would have come back as 400.
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("Keyword not supported: 'host'.", (string)error["details"][0]["message"]);
            // The configured constant stands in for a person type the item leaves out.
            (status, _) = await Import(new { configurationName = name, item = new { identification = "20999888", identificationTypeId = "DNI", name = "Juan Perez" } });
            // Reaching the same 500 without personType shows the constant filled the gap instead
            // of a validation error.
            Assert.Equal(HttpStatusCode.InternalServerError, status);

            (status, error) = await Import(new { configurationName = name, item = new { identification = "", identificationTypeId = "DNI", name = "Juan Perez", personType = "1" } });
            // An empty identification yields exactly one detail, so the other fields passed.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(new[] { "Identification is required." }, error["details"].Select(x => (string)x["message"]));

            var id = (long)(await Post("DataCapture/GetApiImportConfigurationForList", new { maxResultCount = 100, filter = name }))["items"].Single()["id"];
            // The downloaded sample document shows each date field with its expected format, here
            // the birth date as year-month-day.
            var sample = JObject.Parse(Encoding.UTF8.GetString(await _host.DownloadTempFileAsync(await Get($"DataCapture/GetApiImportConfigurationJsonFileDto?id={id}"), await TenantAdminAsync())));
            Assert.Equal("yyyy-MM-dd", (string)sample["item"]["fechaNacimiento"]);
        }

        [Fact]
        public async Task A_dynamic_form_is_saved_loaded_changed_and_deleted()
        {
            // Six hex characters from a GUID give each run its own entity, so forms from earlier
            // runs never interfere.
            var entity = "Tests.Form" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Two controls, the second carrying an option with a risk level, so loading can be
            // checked for order and nested options.
            var form = new { tabs = new[] { new { name = "t1", label = "Extra", groups = new[] { new { name = "g1", legend = "Data", controls = new object[] {
                new { type = 0, name = "Nickname", label = "Nickname" },
                new { type = 5, name = "Segment", label = "Segment", options = new[] { new { value = "A", text = "High", riskLevel = 4 } } } } } } } } };
            // Saved as version 1, not in use, which lets the later saves change it in place.
            await Post("DynamicForm/SaveDynamicFormConfig", new { entityName = entity, version = 1, isInUse = false, serializedConfiguration = "-", configuration = form });

            var loaded = await Get($"DynamicForm/LoadDynamicFormConfiguration?entityName={entity}");
            // Controls come back in the order they were saved.
            Assert.Equal(new[] { "Nickname", "Segment" }, loaded["configuration"]["tabs"][0]["groups"][0]["controls"].Select(x => (string)x["name"]));
            // The edit endpoint wraps the same configuration in an item property.
            Assert.Equal("Segment", (string)(await Post("DynamicForm/GetDynamicFormConfigForEdit", new { entityName = entity }))["item"]["configuration"]["tabs"][0]["groups"][0]["controls"][1]["label"]);

            // A version not in use yet is changed in place.
            var changed = new { tabs = new[] { new { name = "t1", label = "Extra", groups = new[] { new { name = "g1", legend = "Data", controls = new object[] { new { type = 0, name = "Nickname", label = "Alias" } } } } } } };
            await Post("DynamicForm/SaveDynamicFormConfig", new { entityName = entity, version = 1, isInUse = false, serializedConfiguration = "-", configuration = changed });
            loaded = await Get($"DynamicForm/LoadDynamicFormConfiguration?entityName={entity}");
            // Still version 1 after the change, so no new version was created.
            Assert.Equal(1, (int)loaded["version"]);
            Assert.Equal("Alias", (string)loaded["configuration"]["tabs"][0]["groups"][0]["controls"].Single()["label"]);
            // A change in letter case only is saved too.
            changed.tabs[0].groups[0].controls[0] = new { type = 0, name = "Nickname", label = "ALIAS" };
            await Post("DynamicForm/SaveDynamicFormConfig", new { entityName = entity, version = 1, isInUse = false, serializedConfiguration = "-", configuration = changed });
            // Only the letter case of the label changed, yet the load shows the upper-case text.
            Assert.Equal("ALIAS", (string)(await Get($"DynamicForm/LoadDynamicFormConfiguration?entityName={entity}"))["configuration"]["tabs"][0]["groups"][0]["controls"].Single()["label"]);

            await Post("DynamicForm/DeleteDynamicFormConfig", new { entityName = entity });
            // After deletion the load answers with a null result for the entity.
            Assert.Equal(JTokenType.Null, (await Get($"DynamicForm/LoadDynamicFormConfiguration?entityName={entity}")).Type);
        }

        [Fact]
        public async Task Supplier_capture_offers_the_options_of_the_supplier_forms_controls()
        {
            // A unique control name, so the option lookup below finds only this test's control on
            // the shared supplier form.
            var control = "Rubro" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var form = new { tabs = new[] { new { name = "t1", label = "Extra", groups = new[] { new { name = "g1", legend = "Data", controls = new object[] {
                new { type = 5, name = control, label = "Rubro", options = new[] { new { value = "MIN", text = "Mineria", riskLevel = 4 } } } } } } } } };
            // This writes the form of the real People.Supplier entity, so the finally block
            // deletes it even when the assertion fails, keeping it out of other tests.
            await Post("DynamicForm/SaveDynamicFormConfig", new { entityName = "People.Supplier", version = 1, isInUse = false, serializedConfiguration = "-", configuration = form });
            try
            {
                var options = await Get("DataCapture/GetRepositoryColumnsOptions?repositoryName=People.Supplier.CaptureOnly");
                // The capture-only supplier repository exposes the form control as a column whose
                // options are listed by their display text.
                Assert.Equal(new[] { "Mineria" }, options.Single(x => (string)x["columnName"] == control)["options"].Select(x => (string)x["text"]));
            }
            finally
            {
                await Post("DynamicForm/DeleteDynamicFormConfig", new { entityName = "People.Supplier" });
            }
        }

        [Fact]
        public async Task Risk_matrices_are_created_listed_edited_deleted_and_recovered()
        {
            var name = Unique("Customers matrix");
            // Target 0 and target 1; the select query for Supplier later finds the second, so 1 is
            // the supplier target.
            await Post("RiskMatrix/CreateOrUpdateMatrix", Matrix(name, 0));
            await Post("RiskMatrix/CreateOrUpdateMatrix", Matrix(name + " suppliers", 1));
            var id = await MatrixIdAsync(name);

            // Matrix returns a dictionary, so the id and a changed threshold can be added before
            // sending the update.
            var edit = Matrix(name + " v2", 0);
            edit["id"] = id;
            edit["riskLevel1"] = 25;
            await Post("RiskMatrix/CreateOrUpdateMatrix", edit);
            var forEdit = await Get($"RiskMatrix/GetMatrixForEdit?id={id}");
            Assert.Equal(25, (int)forEdit["item"]["riskLevel1"]);
            // Function concepts come before direct ones here, giving Age then Direct, as their
            // indexes 0 and 1 in Matrix.
            Assert.Equal(new[] { "Age", "Direct" }, forEdit["item"]["functionConcepts"].Concat(forEdit["item"]["directConcepts"]).Select(x => (string)x["name"]));
            // The edit answer also lists the available concept functions, including the one the
            // Age concept uses.
            Assert.Contains(forEdit["functions"], x => (string)x["functionName"] == "AgeRiskMatrixConceptFunction");
            Assert.Contains(await Get("RiskMatrix/GetMatrixForSelect?target=Supplier"), x => (string)x["name"] == name + " suppliers");

            // Deletion is soft: the matrix leaves the normal list but still appears when deleted
            // items are shown, and RecoverMatrix brings it back.
            await Post("RiskMatrix/DeleteMatrix", new { id });
            Assert.DoesNotContain(await ListMatrices(false), x => (long)x["id"] == id);
            Assert.Contains(await ListMatrices(true), x => (long)x["id"] == id);
            await Post("RiskMatrix/RecoverMatrix", new { id });
            Assert.Contains(await ListMatrices(false), x => (long)x["id"] == id);
            // The dashboard looks matrices up by id and sees the renamed matrix.
            Assert.Contains(await Get($"RiskMatrixDashboard/GetRiskMatrixesWithIds?Ids={id}"), x => (string)x["name"] == name + " v2");
        }

        [Fact]
        public async Task A_matrix_without_a_name_or_with_a_taken_name_is_refused()
        {
            var name = Unique("Matrix");
            await Post("RiskMatrix/CreateOrUpdateMatrix", Matrix(name, 0));

            // Contains rather than Equal, because the validation failure text may carry more than
            // this one message.
            Assert.Contains("The Name field is required.", await Error("RiskMatrix/CreateOrUpdateMatrix", Matrix("", 0)));
            // The taken name is refused even for a different target entity, so names are unique
            // across targets.
            Assert.Equal("A risk matrix with this name already exists.", await Error("RiskMatrix/CreateOrUpdateMatrix", Matrix(name, 1)));
            Assert.Equal("The risk matrix was not found.", await Error("RiskMatrix/DeleteMatrix", new { id = 999999 }));
            // A matrix just created has no assessment for any entity, so loading them is refused.
            Assert.Equal("The entity has no assessment with this matrix.", await Error("RiskMatrix/LoadAssessments", new { matrixId = await MatrixIdAsync(name), entityId = 1 }));
        }

        [Fact]
        public async Task Risk_assessment_batch_configs_are_created_listed_edited_and_deleted()
        {
            var matrix = Unique("Batch matrix");
            await Post("RiskMatrix/CreateOrUpdateMatrix", Matrix(matrix, 0));
            var matrixId = await MatrixIdAsync(matrix);
            var name = Unique("Weekly batch");
            // An active schedule on Mondays at hour 2, with notRegisterIfEqualsToLast set, for the
            // matrix created above.
            await Post("RiskMatrix/CreateOrUpdateRiskAssessmentBatchConfig", new
            {
                name,
                matrixId,
                segmentName = "App.PeopleModule.Segments.AllCustomers",
                notRegisterIfEqualsToLast = true,
                scheduleConfiguration = new { isActive = true, scheduleKind = 1, hour = 2, monday = true }
            });
            // Filtered by the unique name, so Single holds; the item carries its matrix as a
            // nested object.
            var item = (await Post("RiskMatrix/GetRiskAssessmentBatchConfigForList", new { maxResultCount = 100, filter = name, sorting = "Name" }))["items"].Single();
            Assert.Equal(matrix, (string)item["matrix"]["name"]);
            var id = (long)item["id"];

            // The update sends no schedule and turns on modifiedEntitiesOnly, which the edit view
            // then reports.
            await Post("RiskMatrix/CreateOrUpdateRiskAssessmentBatchConfig", new { id, name, matrixId, segmentName = "App.PeopleModule.Segments.AllCustomers", modifiedEntitiesOnly = true });
            var forEdit = await Get($"RiskMatrix/GetRiskAssessmentBatchConfigForEdit?id={id}");
            Assert.True((bool)forEdit["item"]["modifiedEntitiesOnly"]);
            // The edit view also offers the matrices to choose from, among them this one.
            Assert.Contains(forEdit["matrixes"], x => (long)x["id"] == matrixId);
            // A new config (no id) with a taken name is refused even though its segment differs.
            Assert.Equal("A risk assessment batch configuration with this name already exists.",
                await Error("RiskMatrix/CreateOrUpdateRiskAssessmentBatchConfig", new { name, matrixId, segmentName = "x" }));

            await Post("RiskMatrix/DeleteRiskAssessmentBatchConfig", new { id });
            // After deletion, launching the job for the id reports the configuration as not found.
            Assert.Equal("The risk assessment batch configuration was not found.", await Error("RiskMatrix/LaunchRiskAssessmentJob", new { id }));
        }

        [Fact]
        public async Task The_assessment_details_of_a_customer_show_its_person_and_no_assessment_yet()
        {
            var cuit = (long)(await Post("People/CreateOrUpdateIdentificationType", new { name = Unique("CUIT") }))["id"];
            // "30", eight random digits and "9" form an 11-character identification, e.g. 30 +
            // 12345678 + 9 gives "30123456789"; the randomness keeps customers from clashing
            // across runs.
            var identification = "30" + new Random().Next(10000000, 99999999) + "9";
            var customer = (long)(await Post("People/CreateOrUpdateCustomer", new { personType = 2, identification, identificationTypeId = cuit, name = "Acme SA" }))["id"];

            var details = await Get($"RiskMatrix/GetRiskAssessmentDetailsForCustomer?customerId={customer}");
            Assert.Equal(customer, (long)details["id"]);
            Assert.Equal("Acme SA", (string)details["person"]["name"]);
            // A new customer has no assessment and no matrices attached yet.
            Assert.Equal(JTokenType.Null, details["assessment"].Type);
            Assert.Empty(details["matrixes"]);
            // A GET endpoint, so GetError reads the failure message instead of Error.
            Assert.Equal("The supplier was not found.", await GetError("RiskMatrix/GetRiskAssessmentDetailsForSupplier?supplierId=999999"));
        }

        /// <summary>
        /// A dictionary instead of an anonymous object, so tests can add an id or override a
        /// threshold. The four thresholds rise 20, 40, 60, 80; the two concepts weigh 50 each, 100
        /// in all. The function concept has one range, 0 to 25, scored at risk level 4, with
        /// default levels 3 and 2 otherwise.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> Matrix(string name, int targetEntity) => new()
        {
            ["name"] = name,
            ["targetEntity"] = targetEntity,
            ["riskLevel1"] = 20,
            ["riskLevel2"] = 40,
            ["riskLevel3"] = 60,
            ["riskLevel4"] = 80,
            ["serializedConcepts"] = "[]",
            ["functionConcepts"] = new[] { new { index = 0, name = "Age", weight = 50, defaultRiskLevel = 3, functionName = "AgeRiskMatrixConceptFunction", rangeItems = new[] { new { minimum = 0, maximum = 25, riskLevel = 4 } } } },
            ["directConcepts"] = new[] { new { index = 1, name = "Direct", weight = 50, defaultRiskLevel = 2 } }
        };

        /// <summary>
        /// Single throws when the name is missing or repeated, which is why matrix names are made
        /// unique; deleted matrices are left out.
        /// </summary>
        private async Task<long> MatrixIdAsync(string name) => (long)(await ListMatrices(false)).Single(x => (string)x["name"] == name)["id"];

        /// <summary>
        /// A page of 1000 sorted by name, large enough that the matrices these tests create land in
        /// it.
        /// </summary>
        private async Task<JToken> ListMatrices(bool deleted) =>
            (await Post("RiskMatrix/GetMatrixForList", new { maxResultCount = 1000, sorting = "Name", showDeletedItems = deleted }))["items"];

        /// <summary>
        /// The plain-text test saves its configurations to this repository.
        /// </summary>
        private Task<JToken> ListPlainText() => Get("DataCapture/GetPlainTextImportConfigurations?repositoryName=Commons.Pais");

        /// <summary>
        /// Appends the first six hex digits of a new GUID, e.g. "Countries 3f9a1c".
        /// </summary>
        private static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>
        /// Sends its own request so the status code can be asserted and the body read whatever the
        /// status; the body must be a JSON object for Parse to succeed.
        /// </summary>
        private async Task<(HttpStatusCode, JObject)> Import(object document)
        {
            var request = new HttpRequestMessage(HttpMethod.Put, "/api/data/capture/v1/import")
            {
                Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(document), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TenantAdminAsync());
            // A fresh client from the host for each import, carrying the bearer token set on the
            // request.
            var response = await _host.CreateClient().SendAsync(request);
            return (response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
        }

        /// <summary>
        /// Success unwraps the answer and fails the test on an error, so callers get the result
        /// directly.
        /// </summary>
        private async Task<JToken> Post(string service, object body) => ComplianceHostFixture.Success(await _host.PostAsync(Api + service, body, await TenantAdminAsync()));

        private async Task<JToken> Get(string service)
        {
            var result = ComplianceHostFixture.Success(await _host.GetAsync(Api + service, await TenantAdminAsync()));
            // Unwraps a result whose only property is items: {"items":[...]} becomes the array,
            // while {"totalCount":2,"items":[...]} stays whole. List endpoints then read as
            // arrays, and paged ones keep their count.
            return result is JObject items && items["items"] != null && items.Count == 1 ? items["items"] : result;
        }

        /// <summary>
        /// The GET counterpart of Error, reading the failure's message property.
        /// </summary>
        private async Task<string> GetError(string service) => (string)ComplianceHostFixture.Failure(await _host.GetAsync(Api + service, await TenantAdminAsync()))["message"];

        /// <summary>
        /// FailureText fails the test on a success answer and returns the error text for exact or
        /// partial comparison.
        /// </summary>
        private async Task<string> Error(string service, object body) => ComplianceHostFixture.FailureText(await _host.PostAsync(Api + service, body, await TenantAdminAsync()));

        /// <summary>
        /// The first call logs in and stores the token; every later call in the run reuses it.
        /// </summary>
        private async Task<string> TenantAdminAsync() =>
            _token ??= await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
    }
}

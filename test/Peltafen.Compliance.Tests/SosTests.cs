/*
 * Exercises the Sos services of a running host over HTTP as the Default tenant's admin. It covers
 * the parametrization of alert configurations, schedules, openings, captures and accumulators;
 * accounts and their persons; and the operations of each business. It also covers alert treatment,
 * attachments, report, workflow, forced closure, officer reassignment and the settings. SetUpAsync
 * runs once under a static semaphore. It inserts a company, two persons and descriptive values
 * through repositories and a country through SQL, then creates a currency and an account through
 * the API, and keeps the ids in static fields that every test reads. Operations and alerts are
 * inserted as rows, and each test checks only its own Guid-named or id-identified rows, so data
 * from other tests and runs doesn't affect it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Events.Bus;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.Storage;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The Sos jobs over HTTP, as the Default tenant's admin with the Sos features on: the
    /// parametrization, the accounts and their persons, the operations of each business, the
    /// alerts (treatment, attachments through the controller, report, workflow) and the settings.
    /// Operations and alerts are rows inserted in the database, as only the SQL Server capture and
    /// alert generation write them.
    /// </summary>
    [Collection("Host")]
    public class SosTests
    {
        private const string Api = "/api/services/app/";
        /// <summary>
        /// One permit, so SetUpAsync runs its body for one caller at a time and later callers see
        /// the finished state.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Also the set-up's done mark. SetUpAsync stores it before its last API calls, because
        /// Post sends it.
        /// </summary>
        private static string _token;
        private static int _tenantId;
        /// <summary>
        /// An int because the Empresa repository is keyed by int; the other ids are long.
        /// </summary>
        private static int _empresaId;
        /// <summary>
        /// Static so they outlive the per-test instances xUnit creates; filled by SetUpAsync.
        /// </summary>
        private static long _juanaId, _carlosId, _tipoCuentaId, _titularId, _depositoId, _productoId, _monedaId, _cuentaId;

        private readonly ComplianceHostFixture _host;

        public SosTests(ComplianceHostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task Alert_configurations_and_schedules_are_created_approved_disabled_deleted_and_recovered()
        {
            await SetUpAsync();
            var workflow = await CreateWorkflowAsync();
            // Two enabled configurations on one workflow, each with a unique name.
            var first = await CreateAlertConfigAsync("Efectivo " + Guid.NewGuid().ToString("N").Substring(0, 6), workflow);
            var second = await CreateAlertConfigAsync("Exterior " + Guid.NewGuid().ToString("N").Substring(0, 6), workflow);

            await Post("SosParametrization/ApproveAlertConfig", new { id = first });
            await Post("SosParametrization/ApproveAlertConfig", new { id = second });
            // Only the second is disabled, so the two edit views must differ in isEnabled.
            await Post("SosParametrization/DisableAlertConfig", new { id = second });
            var disabled = (await Get($"SosParametrization/GetAlertConfigForEdit?Id={second}"))["item"];
            Assert.False((bool)disabled["isEnabled"]);
            Assert.True((bool)(await Get($"SosParametrization/GetAlertConfigForEdit?Id={first}"))["item"]["isEnabled"]);

            // A deleted configuration is still listed when deleted items are shown.
            await Post("SosParametrization/DeleteAlertConfig", new { id = second });
            Assert.Contains(second, Ids(await Post("SosParametrization/GetAlertConfigForList", new { maxResultCount = 100, showDeletedItems = true })));
            // Recovery brings it back among the non-deleted ones.
            await Post("SosParametrization/RecoverAlertConfig", new { id = second });
            Assert.Contains(second, Ids(await Post("SosParametrization/GetAlertConfigForList", new { maxResultCount = 100, showDeletedItems = false })));

            // The name is unique per run through the first configuration's id.
            var name = "Diaria " + first;
            // The ids go in alertConfigurations while serializedAlertConfigurations is an empty
            // list; the listing below is expected to return the ids in the order given.
            await Post("SosParametrization/CreateOrUpdateAlertSchedule", new { name, serializedAlertConfigurations = "[]", alertConfigurations = new[] { first, second }, scheduleConfiguration = new { isActive = true, scheduleKind = 0, hour = 3, minute = 0, monday = true } });
            var schedule = (await Post("SosParametrization/GetAlertScheduleForList", new { maxResultCount = 100, showDeletedItems = false }))["items"].Single(x => (string)x["name"] == name);
            Assert.Equal(new[] { first, second }, schedule["alertConfigurations"].Select(x => (long)x));
            // The same name again is refused with this exact text. Error joins message and
            // details, so details must be empty here.
            Assert.Equal("An alert schedule with this name already exists.", await Error("SosParametrization/CreateOrUpdateAlertSchedule", new { name, serializedAlertConfigurations = "[]", alertConfigurations = new[] { first } }));
        }

        [Fact]
        public async Task The_account_opening_and_capture_edit_screens_come_with_their_setting_and_pick_lists()
        {
            await SetUpAsync();
            var name = "Apertura " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // An opening configuration for the set-up company that filters on the titular relation
            // type.
            var opening = (long)(await Post("SosParametrization/CreateOrUpdateAperturacionOperacionCuentaPerson", new { name, empresaId = _empresaId, tipoRelacionFilter = new[] { _titularId } }))["id"];
            // The edit view returns the saved filter together with the company and relation type
            // pick lists.
            var edit = await Get($"SosParametrization/GetAperturacionOperacionCuentaPersonForEdit?Id={opening}");
            Assert.Equal(new[] { _titularId }, edit["item"]["tipoRelacionFilter"].Select(x => (long)x));
            Assert.Contains(_empresaId, edit["empresas"].Select(x => (int)x["id"]));
            Assert.Contains(_titularId, edit["tiposRelaciones"].Select(x => (long)x["id"]));

            name = "Captura " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // A capture configuration for business 1 with one import configuration and an inactive
            // schedule.
            await Post("SosParametrization/CreateOrUpdateCaptureConfig", new { name, business = 1, serializedImportConfigurations = "[]", importConfigurations = new[] { new { entityKind = 15, importConfigurationId = 1 } }, schedule = new { isActive = false } });
            // Single holds because the filter is the unique name.
            var capture = (long)(await Post("SosParametrization/GetCaptureConfigForList", new { maxResultCount = 100, filter = name }))["items"].Single()["id"];
            edit = await Get($"SosParametrization/GetCaptureConfigForEdit?Id={capture}");
            Assert.Equal(name, (string)edit["item"]["name"]);
            // Business options come as string values, one of them 1.
            Assert.Contains("1", edit["businesses"].Select(x => (string)x["value"]));
        }

        [Fact]
        public async Task An_accumulator_saved_with_the_lists_Banking_code_is_offered_by_the_Banking_rule_builder()
        {
            await SetUpAsync();
            var name = "Depositos " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Accumulator saved with business "1" for deposit operations. The test expects the
            // first build step (step=0) of the Banking accumulator column to offer it.
            await Post("SosParametrization/CreateOrUpdateAcumulador", new { name, business = "1", diario = true, riskLevel = 2, mantenerBimestral = 3, mantenerCuatrimestral = 2, serializedOpTypes = "[]", opTypes = new[] { new { opTypeId = _depositoId, operation = 0 } } });
            var options = await Get("RuleSetBuilder/GetDataSetColumnBuildStepOptions?serviceName=SosSegmentedInfoService&dataSetName=Sos.Banking.Operacion&dataSetColumnName=Sos.Banking.Operacion.Acumulator&step=0");
            Assert.Contains(name, options.Select(x => (string)x["name"]));
            var id = (long)(await Post("SosParametrization/GetAcumuladoresForList", new { maxResultCount = 100, filter = name }))["items"].Single()["id"];
            Assert.Equal(2, (int)(await Get($"SosParametrization/GetAcumuladorForEdit?Id={id}"))["acumulador"]["mantenerCuatrimestral"]);
            // Saving again with the id updates the same row, taking mantenerCuatrimestral from 2
            // to 5.
            await Post("SosParametrization/CreateOrUpdateAcumulador", new { id, name, business = "1", diario = true, riskLevel = 2, mantenerBimestral = 3, mantenerCuatrimestral = 5, serializedOpTypes = "[]", opTypes = new[] { new { opTypeId = _depositoId, operation = 0 } } });
            Assert.Equal(5, (int)(await Get($"SosParametrization/GetAcumuladorForEdit?Id={id}"))["acumulador"]["mantenerCuatrimestral"]);
        }

        [Fact]
        public async Task Accounts_and_their_persons_are_created_listed_and_an_account_without_number_is_refused()
        {
            await SetUpAsync();
            var numero = "C-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // An account with a unique number and the set-up's account type and company.
            await Post("SosUniversal/CreateOrUpdateCuenta", new { numeroCuenta = numero, tipoCuentaId = _tipoCuentaId, empresaId = _empresaId, nombre = "Cuenta de prueba" });
            var cuenta = (await Post("SosUniversal/GetCuentasForList", new { maxResultCount = 100, filter = numero }))["items"].Single(x => (string)x["numeroCuenta"] == numero);
            var cuentaId = (long)cuenta["id"];
            // The account type comes back as the descriptive inserted in set-up.
            Assert.Equal("Caja de ahorro", (string)cuenta["tipoCuenta"]["description"]);

            // Two persons related to the account as titular, so the person list counts 2.
            await Post("SosUniversal/CreateOrUpdateCuentaPerson", new { cuentaId, personId = _juanaId, tipoRelacionId = _titularId });
            await Post("SosUniversal/CreateOrUpdateCuentaPerson", new { cuentaId, personId = _carlosId, tipoRelacionId = _titularId });
            var persons = await Post("SosUniversal/GetCuentaPersonForList", new { cuentaId, maxResultCount = 10 });
            Assert.Equal(2, (int)persons["totalCount"]);
            // The account also shows among Carlos's accounts.
            Assert.Contains(cuentaId, (await Get($"SosAlert/GetCuentasForPerson?personId={_carlosId}")).Select(x => (long)x["cuentaId"]));

            // An empty number is refused. The field name may be in the message or its details,
            // which Error joins.
            Assert.Contains("NumeroCuenta", await Error("SosUniversal/CreateOrUpdateCuenta", new { numeroCuenta = "", tipoCuentaId = _tipoCuentaId, empresaId = _empresaId }));
        }

        /// <summary>
        /// Each business name selects both the Sos{business} service and the {business}Operacion
        /// table of the Sos schema that InsertOperationAsync writes.
        /// </summary>
        [Theory]
        [InlineData("Alyc")]
        [InlineData("Banking")]
        [InlineData("Concesionarios")]
        [InlineData("Cva")]
        [InlineData("Psp")]
        [InlineData("Sgr")]
        public async Task Operations_of_a_business_are_listed_read_and_deleted_with_a_reason(string business)
        {
            await SetUpAsync();
            // Two operations dated yesterday for Juana: one stays and one is deleted below.
            var kept = await InsertOperationAsync(business, 1000m);
            var deleted = await InsertOperationAsync(business, 2500m);

            // The five-day window holds yesterday's operations; notExpandedOnly is expected to
            // include rows inserted with Expansion 0.
            var list = await Post($"Sos{business}/GetOperacionesForList", new { from = DateTime.Today.AddDays(-5), to = DateTime.Today, notExpandedOnly = true, maxResultCount = 100 });
            // Narrowed to this run's two ids, since the table may hold operations from other tests
            // and runs.
            var mine = list["operations"]["items"].Where(x => (string)x["id"] == kept || (string)x["id"] == deleted).ToArray();
            Assert.Equal(2, mine.Length);
            Assert.All(mine, x => Assert.Equal("Juana Perez", (string)x["personName"]));
            // The id contains @, so it is escaped for the query string.
            Assert.Equal(1000m, (decimal)(await Get($"Sos{business}/GetOperacion?operacionId={Uri.EscapeDataString(kept)}"))["montoMonedaLocal"]);
            // Without notExpandedOnly, the kept operation is still listed.
            list = await Post($"Sos{business}/GetOperacionesForList", new { from = DateTime.Today.AddDays(-5), to = DateTime.Today, notExpandedOnly = false, maxResultCount = 100 });
            Assert.Contains(list["operations"]["items"], x => (string)x["id"] == kept);

            // Deletion without a reason is refused, with Reason named in the error.
            Assert.Contains("Reason", await Error($"Sos{business}/DeleteOperacion", new { operationIds = new[] { deleted } }));
            await Post($"Sos{business}/DeleteOperacion", new { operationIds = new[] { deleted }, reason = "Cargada por error" });
            list = await Post($"Sos{business}/GetOperacionesForList", new { from = DateTime.Today.AddDays(-5), to = DateTime.Today, notExpandedOnly = true, maxResultCount = 100 });
            Assert.DoesNotContain(list["operations"]["items"], x => (string)x["id"] == deleted);
            // The deleted id is recorded once in the business's OperacionDeletion table.
            Assert.Equal(1L, await _host.ScalarAsync($"select count(*) from \"Sos\".\"{business}OperacionDeletion\" where \"Id\" = @p", deleted));
        }

        [Fact]
        public async Task An_alert_is_treated_its_attachment_uploaded_and_replaced_and_its_report_is_a_pdf()
        {
            await SetUpAsync();
            var workflow = await CreateWorkflowAsync();
            // A fresh workflow and configuration for the alert to belong to.
            var config = await CreateAlertConfigAsync("Reporte " + Guid.NewGuid().ToString("N").Substring(0, 6), workflow);
            var alert = await InsertAlertAsync(config);

            // Treatment with qualification 3 and an opinion; the answer carries the treatment
            // time.
            var treated = await Post("SosAlert/RegisterAlertTreatment", new { id = alert, qualification = 3, opinion = "Operaciones inusuales por su monto." });
            Assert.NotNull((string)treated["treatedOnUtc"]);
            // The opinion shows at the top of the view and in its origin information.
            Assert.Equal("Operaciones inusuales por su monto.", (string)(await Get($"SosAlert/GetForView?Id={alert}"))["opinion"]);
            Assert.Equal("Operaciones inusuales por su monto.", (string)(await Get($"SosAlert/GetForView?Id={alert}"))["originInformation"]["opinion"]);

            // No attachment id, so this uploads a new attachment.
            Assert.True((bool)(await UploadAsync(alert, null, "Comprobante", "Original"))["success"]);
            var attachment = (await Get($"SosAlert/GetAlertAttachments?alertId={alert}")).Single();
            var first = (Guid)attachment["binaryObjectId"];
            // Passing the existing attachment id replaces its file and description.
            Assert.True((bool)(await UploadAsync(alert, (long)attachment["id"], "Comprobante corregido", "Reemplazo"))["success"]);
            attachment = (await Get($"SosAlert/GetAlertAttachments?alertId={alert}")).Single();
            Assert.Equal("Comprobante corregido", (string)attachment["description"]);
            // The replacement stores a new binary object and removes the first one from
            // AppBinaryObjects.
            Assert.NotEqual(first, (Guid)attachment["binaryObjectId"]);
            Assert.Equal(0L, await _host.ScalarAsync("select count(*) from \"AppBinaryObjects\" where \"Id\" = @p", first));

            // The report comes as a token into the temporary file cache, which is read through the
            // host's services.
            var report = await Get($"SosAlert/GetAlertReport?id={alert}");
            var pdf = _host.Services.GetRequiredService<ITempFileCacheManager>().GetFile((string)report["fileToken"]);
            // A PDF file begins with the bytes %PDF.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        }

        [Fact]
        public async Task An_upload_without_file_or_for_an_unknown_attachment_is_refused_with_its_message()
        {
            await SetUpAsync();
            // Alert 1 with no file part: the answer is a failure carrying this message.
            var answer = await UploadAsync(1, null, "Sin archivo", null, withFile: false);
            Assert.False((bool)answer["success"]);
            Assert.Equal("No file was sent. Choose a file and try again.", (string)answer["error"]["message"]);
            // long.MaxValue as attachment id names no attachment.
            answer = await UploadAsync(1, long.MaxValue, "Otro", null);
            Assert.Equal("The alert attachment was not found.", (string)answer["error"]["message"]);
        }

        [Fact]
        public async Task Starting_the_workflow_of_an_alert_creates_its_job_once_and_force_closure_treats_the_alert()
        {
            await SetUpAsync();
            var workflow = await CreateWorkflowAsync();
            var config = await CreateAlertConfigAsync("Flujo " + Guid.NewGuid().ToString("N").Substring(0, 6), workflow);
            var alert = await InsertAlertAsync(config);

            // Before the start, the alert is listed once as missing its workflow.
            Assert.Single(await Post("SosAlert/GetAlertsWithMissingWorkflowFromUserIntended", new { intendedAlerts = new[] { alert } }));
            var started = await Post("SosAlert/StartWorkflowOfAlert", new { id = alert });
            Assert.True((bool)started["succeeded"]);
            // The start stores a workflow instance id on the alert.
            var instance = (string)(await Get($"SosAlert/GetAlert?Id={alert}"))["workflowInstanceId"];
            // Exactly one job exists for that instance.
            Assert.Equal(1L, await _host.ScalarAsync("select count(*) from \"Workflows\".\"Job\" where \"InstanceId\" = @p", instance));
            // A second start does not succeed, and the listing after it still reports the first
            // instance.
            Assert.False((bool)(await Post("SosAlert/StartWorkflowOfAlert", new { id = alert }))["succeeded"]);
            Assert.Equal(instance, (string)(await Post("SosAlert/GetAlertsWithMissingWorkflowFromUserIntended", new { intendedAlerts = new[] { alert } })).Single()["workflowId"]);

            // Forced closure with a reason sets the alert's forcedClosure.
            await Post("SosAlert/ForceAlertsClosure", new { alertIds = new[] { alert }, forceClosureReason = "Duplicada" });
            Assert.True((bool)(await Get($"SosAlert/GetAlert?Id={alert}"))["forcedClosure"]);
        }

        [Fact]
        public async Task A_change_of_account_officer_reassigns_the_untreated_alerts_of_the_person()
        {
            await SetUpAsync();
            var workflow = await CreateWorkflowAsync();
            var alert = await InsertAlertAsync(await CreateAlertConfigAsync("Oficial " + Guid.NewGuid().ToString("N").Substring(0, 6), workflow));
            // The admin's user id, which becomes the new account officer.
            var adminId = (long)(await _host.SessionAsync(_token))["userId"];

            // The event is triggered inside a unit of work scoped to the tenant and committed
            // before the alert is read over HTTP.
            var uowManager = _host.Services.GetRequiredService<IUnitOfWorkManager>();
            using (var uow = uowManager.Begin())
            {
                using (uowManager.Current.SetTenantId(_tenantId))
                {
                    await _host.Services.GetRequiredService<IEventBus>().TriggerAsync(new CustomerOficialCuentaChangedEventData { TenantId = _tenantId, PersonId = _juanaId, NewOficialCuentaId = adminId });
                }

                await uow.CompleteAsync();
            }

            var view = await Get($"SosAlert/GetForView?Id={alert}");
            // Juana's untreated alert now names the admin as officer, and its view holds exactly
            // one system log entry.
            Assert.Equal(adminId, (long)view["oficialCuentaUserId"]);
            Assert.Single(view["systemLogs"]);
        }

        [Fact]
        public async Task Sos_settings_are_read_and_changed()
        {
            await SetUpAsync();
            // UpdateSettings is a PUT, so it goes through SendAsync; the currency id is sent as a
            // string.
            ComplianceHostFixture.Success(await _host.SendAsync(HttpMethod.Put, Api + "SosSettings/UpdateSettings", new { parametrizationSettings = new { automationNotificationUserId = "", monedaLocalId = _monedaId.ToString(), removeOpsIfTooManyErrorsDetected = true } }, _token));
            var settings = (await Get("SosSettings/GetSettings"))["parametrizationSettings"];
            Assert.Equal(_monedaId.ToString(), (string)settings["monedaLocalId"]);
            Assert.True((bool)settings["removeOpsIfTooManyErrorsDetected"]);
            // The settings also list the currencies, including the one created in set-up.
            Assert.Contains(_monedaId, settings["monedas"].Select(x => (long)x["id"]));
        }

        /// <summary>
        /// Unit, workflow joined to the unit, one step treated by that unit, then approval; returns
        /// the workflow id.
        /// </summary>
        private async Task<string> CreateWorkflowAsync()
        {
            var unit = (long)(await Post("OrganizationUnit/CreateOrganizationUnit", new { displayName = "Sos " + Guid.NewGuid().ToString("N").Substring(0, 6) }))["id"];
            var workflow = (string)(await Post("Workflow/CreateOrUpdateWorkflow", new { name = "Alertas " + Guid.NewGuid().ToString("N").Substring(0, 6) }))["id"];
            await Post("Workflow/AddOrganizationUnit", new { workflowId = workflow, organizationUnitId = unit });
            await Post("Workflow/CreateOrUpdateStep", new { workflowId = workflow, name = "Analisis", ouTratamientoId = unit, daysToExpiration = 5, canBePosponed = true, assignOption = 0, jobPriority = 0 });
            await Post("Workflow/ApproveWorkflow", new { workflowId = workflow });
            return workflow;
        }

        /// <summary>
        /// Creates an enabled configuration with an empty rule set and finds its id by listing with
        /// the unique name and picking the exact match.
        /// </summary>
        private async Task<long> CreateAlertConfigAsync(string name, string workflow)
        {
            await Post("SosParametrization/CreateOrUpdateAlertConfig", new
            {
                name, workflowId = workflow, workflowMappingMode = 0, personSkipOption = 0, groupPersonInCases = false, daysToExpiration = 10, riskLevel = 3,
                serializedRuleSet = "{}", isEnabled = true, ruleSet = new { ruleMatching = 0, rules = new object[0] },
                auditoriaIncumplimiento = new { isActive = true, actionTime = 0, actionDays = 5, generateAlert = false }
            });
            return (long)(await Post("SosParametrization/GetAlertConfigForList", new { maxResultCount = 100, filter = name }))["items"].Single(x => (string)x["name"] == name)["id"];
        }

        /// <summary>
        /// An Undefined alert for Juana and the set-up company, with its AlertClobData row. AlertNo
        /// is the table's highest plus one, or 1001 on an empty table.
        /// </summary>
        private async Task<long> InsertAlertAsync(long configId)
        {
            var id = await _host.ScalarAsync("insert into \"Sos\".\"Alert\"(\"AlertNo\",\"TenantId\",\"AlertConfigurationId\",\"PersonId\",\"CreatedOnUtc\",\"EmpresaPersonaId\",\"ForcedClosure\",\"Noncompliance\",\"NoncomplianceAlert\",\"DisableQualificationChange\",\"Qualification\") " +
                "values ((select coalesce(max(\"AlertNo\"), 1000) + 1 from \"Sos\".\"Alert\"), @p, @p1, @p2, now(), @p3, false, false, false, false, 'Undefined') returning \"Id\"", _tenantId, configId, _juanaId, _empresaId);
            await _host.ScalarAsync("insert into \"Sos\".\"AlertClobData\"(\"AlertId\",\"TenantId\") values (@p, @p1) returning \"AlertId\"", id, _tenantId);
            return id;
        }

        private async Task<string> InsertOperationAsync(string business, decimal amount)
        {
            // The id is a Guid followed by @ and the tenant id.
            var id = $"{Guid.NewGuid()}@{_tenantId}";
            // The columns and values each business table needs besides the common ones: Item1 is
            // appended to the column list and Item2 to the values. Banking and Sgr take the
            // default Coeficiente of 1; Psp adds nothing.
            var extra = business switch
            {
                "Alyc" => (",\"FechaConcertacion\",\"FechaLiquidacion\",\"CuentaId\"", ",now(),now(),@p8"),
                "Concesionarios" => (",\"Coeficiente\",\"Dominio\"", ",1,'AB123CD'"),
                "Cva" => (",\"Coeficiente\",\"ModalidadPagoId\"", ",1,@p5"),
                "Psp" => ("", ""),
                _ => (",\"Coeficiente\"", ",1")
            };
            // Arguments bind in order as @p to @p8: id (also used as OperacionNro), tenant,
            // deposit type, Juana, currency, product, amount (for both amount columns), company
            // and account. FechaOperacion is yesterday.
            await _host.ScalarAsync($"insert into \"Sos\".\"{business}Operacion\"(\"Id\",\"TenantId\",\"EsManual\",\"Expansion\",\"OperacionNro\",\"OperacionTipoId\",\"FechaOperacion\",\"FechaInformacion\",\"PersonId\",\"MonedaOperacionId\",\"MontoMonedaOperacion\",\"MontoMonedaLocal\",\"EmpresaTransaccionId\",\"SkipBusinessRules0\",\"BusinessRules0\",\"BusinessRules1\",\"CreationTime\",\"ProductoId\"{extra.Item1}) " +
                $"values (@p, @p1, false, 0, @p, @p2, now() - interval '1 day', now(), @p3, @p4, @p6, @p6, @p7, false, false, false, now(), @p5{extra.Item2}) returning 1", id, _tenantId, _depositoId, _juanaId, _monedaId, _productoId, amount, _empresaId, _cuentaId);
            return id;
        }

        /// <summary>
        /// Posts a multipart form to the attachments controller with the tenant's bearer token and
        /// returns the raw JSON, failures included.
        /// </summary>
        private async Task<JObject> UploadAsync(long alertId, long? id, string description, string notes, bool withFile = true)
        {
            var form = new MultipartFormDataContent
            {
                { new StringContent(alertId.ToString()), "alertId" },
                { new StringContent(description), "description" }
            };
            // An id makes the upload replace that attachment.
            if (id.HasValue) form.Add(new StringContent(id.ToString()), "id");
            if (notes != null) form.Add(new StringContent(notes), "notes");
            // The file is the description's UTF-8 bytes, named comprobante.txt; withFile false
            // leaves the file part out.
            if (withFile) form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(description)), "file", "comprobante.txt");
            var request = new HttpRequestMessage(HttpMethod.Post, "/Alerts/UploadAlertAttachment") { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            return JObject.Parse(await (await _host.CreateClient().SendAsync(request)).Content.ReadAsStringAsync());
        }

        private static long[] Ids(JToken page) => page["items"].Select(x => (long)x["id"]).ToArray();

        private async Task<JToken> Post(string service, object body) => ComplianceHostFixture.Success(await _host.PostAsync(Api + service, body, _token));

        private async Task<JToken> Get(string service) => ComplianceHostFixture.Success(await _host.GetAsync(Api + service, _token));

        /// <summary>
        /// Message and details are joined, so a text can be found in either; a null part adds
        /// nothing.
        /// </summary>
        private async Task<string> Error(string service, object body)
        {
            var error = ComplianceHostFixture.Failure(await _host.PostAsync(Api + service, body, _token));
            return (string)error["message"] + (string)error["details"];
        }

        /// <summary>
        /// Once: the host admin turns the Sos features on for the tenant; a company, two persons,
        /// the descriptive values the operations and accounts name, a country and a currency.
        /// </summary>
        private async Task SetUpAsync()
        {
            await Gate.WaitAsync();
            try
            {
                // Already done by an earlier test.
                if (_token != null)
                {
                    return;
                }

                // The host admin (empty tenant name) enables features; the tenant admin runs
                // everything else.
                var hostAdmin = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "");
                var tenant = await _host.LogInAsync("admin", ComplianceHostFixture.AdminPassword, "Default");
                _tenantId = await _host.TenantIdAsync(tenant);
                // All Sos features, the business ones included.
                await _host.EnableFeaturesAsync(_tenantId, hostAdmin, SosTestSetup.Features);

                // The repository inserts run in a unit of work scoped to the tenant and are
                // committed before any HTTP call reads them.
                var uowManager = _host.Services.GetRequiredService<IUnitOfWorkManager>();
                using (var uow = uowManager.Begin())
                {
                    using (uowManager.Current.SetTenantId(_tenantId))
                    {
                        _empresaId = await _host.Services.GetRequiredService<IRepository<Empresa>>().InsertAndGetIdAsync(new Empresa { TenantId = _tenantId, Name = "Banco Sos" });
                        var dni = await _host.Services.GetRequiredService<IRepository<IdentificationType, long>>().InsertAndGetIdAsync(new IdentificationType("DNI Sos", _tenantId));
                        var persons = _host.Services.GetRequiredService<IRepository<Person, long>>();
                        // Juana owns the inserted alerts and operations; Carlos is the second
                        // account person.
                        _juanaId = await persons.InsertAndGetIdAsync(new Person { TenantId = _tenantId, Identification = "27111222", IdentificationTypeId = dni, EmpresaId = _empresaId, Name = "Juana Perez" });
                        _carlosId = await persons.InsertAndGetIdAsync(new Person { TenantId = _tenantId, Identification = "20333444", IdentificationTypeId = dni, EmpresaId = _empresaId, Name = "Carlos Gomez" });
                        var descriptives = _host.Services.GetRequiredService<IRepository<Descriptive, long>>();
                        // Descriptive values by partition: account type, account relation,
                        // operation type and product.
                        _tipoCuentaId = await descriptives.InsertAndGetIdAsync(new Descriptive { TenantId = _tenantId, PartitionKey = "Sos.TipoCuenta", Description = "Caja de ahorro" });
                        _titularId = await descriptives.InsertAndGetIdAsync(new Descriptive { TenantId = _tenantId, PartitionKey = "Sos.TipoRelacionCuentaPerson", Description = "Titular" });
                        _depositoId = await descriptives.InsertAndGetIdAsync(new Descriptive { TenantId = _tenantId, PartitionKey = "Sos.TipoOperacion", Description = "Deposito en efectivo" });
                        _productoId = await descriptives.InsertAndGetIdAsync(new Descriptive { TenantId = _tenantId, PartitionKey = "Sos.Producto", Description = "Cuenta corriente" });
                    }

                    await uow.CompleteAsync();
                }

                // A country inserted by SQL for the currency to name.
                var country = await _host.ScalarAsync("insert into \"Geo\".\"Country\"(\"Name\",\"IsDeleted\") values (@p, false) returning \"Id\"", "Argentina Sos");
                // Post sends _token, so the tenant token is stored before the API calls below.
                _token = tenant;
                _monedaId = (long)(await Post("SosParametrization/CreateOrUpdateMoneda", new { name = "Peso argentino", symbol = "ARS", countryId = country, isDeleted = false }))["id"];
                // Account OPS-1, which Alyc operations point to.
                await Post("SosUniversal/CreateOrUpdateCuenta", new { numeroCuenta = "OPS-1", tipoCuentaId = _tipoCuentaId, empresaId = _empresaId });
                // Its id, found by listing with the number as filter.
                _cuentaId = (long)(await Post("SosUniversal/GetCuentasForList", new { maxResultCount = 100, filter = "OPS-1" }))["items"].Single(x => (string)x["numeroCuenta"] == "OPS-1")["id"];
            }
            finally
            {
                // Released in finally, so a failing set-up lets the other tests proceed.
                Gate.Release();
            }
        }
    }
}

/*
 * Runs one batch evaluation over the people in a configured segment, requesting a report from the
 * external service for each person who has an identification number. ExecuteAsync first calls
 * GetAndValidateCheckOneApiSettingsAsync, which checks the arguments and settings and fills the
 * instance fields (tenant, user, execution id, config, segment). It then calls
 * GetCheckOneBatchControlRecord to open or reopen the execution's control record, and loops over
 * the segment rows. Each person gets a placeholder CheckOne row that is handed to a per-person
 * report builder. Failures are written as per-person rows or appended to the control record, and
 * the final counters are saved to that record.
 */
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Localization;
using Abp.Notifications;
using Abp.ObjectMapping;
using Abp.Timing;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.ChoModule.Batch;
using Peltafen.Compliance.ChoModule.Entities;
using Peltafen.Compliance.ChoModule.SearchEngines;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Peltafen.Compliance.People.Suppliers;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.ChoModule.Agent
{
    /// <summary>
    /// Transient job: each resolved instance keeps its own per-run state in the fields below, so
    /// the fields are only valid inside one ExecuteAsync call and only after validation has filled
    /// them.
    /// </summary>
    public class ChoBatchEvaluationAsyncBackgroundJob : AsyncBackgroundJob<CheckOneExecuteBatchEvaluationArgs>, ITransientDependency
    {
        /// <summary>
        /// Column names that each segment row dictionary must contain;
        /// GetAndValidateCheckOneApiSettingsAsync checks the segment for all three before any row
        /// is read.
        /// </summary>
        private const string Identification = "Identification";
        private const string IsDeleted = "IsDeleted";
        private const string PersonID = "PersonId";

        private readonly INotificationPublisher _notificationPublisher;
        private readonly IDbContextProvider<ComplianceDbContext> _dbContextProvider;
        private readonly IObjectMapper _objectMapper;
        private readonly ISegmentService _segmentService;

        private readonly IRepository<Supplier, long> _supplierRepository;
        private readonly IRepository<Customer, long> _customerRepository;
        private readonly IRepository<CheckOnePersonBatchControlRecord, long> _checkOnePersonBatchRepo;

        private readonly IRepository<CheckOne, long> _checkOneRepo;
        private readonly IRepository<CheckOneBoletines, long> _checkOneBoletinesRepo;
        private readonly IRepository<CheckOneBancos, long> _checkOneBancosRepo;
        private readonly IRepository<CheckOneActividades, long> _checkOneActividades;
        private readonly IRepository<CheckOneChqRechazados, long> _checkOneChqRechazadosRepo;
        private readonly IRepository<CheckOneDomicilios, long> _checkOneDomiciliosRepo;
        private readonly IRepository<CheckOneDomicilioFiscal, long> _checkOneDomicilioFiscalRepo;
        private readonly IRepository<CheckOneImpuestos, long> _checkOneImpuestosRepo;
        private readonly IRepository<CheckOneLegales, long> _checkOneLegalesRepo;
        private readonly IRepository<CheckOneMarcas, long> _checkOneMarcasRepo;
        private readonly IRepository<CheckOneNoticiasAdversas, long> _checkOneNoticiasAdversasRepo;
        private readonly IRepository<CheckOnePEP, long> _checkOnePEPRepo;
        private readonly IRepository<CheckOneQuiebras, long> _checkOneQuiebrasRepo;
        private readonly IRepository<CheckOneRelaciones, long> _checkOneRelacionesRepo;
        private readonly IRepository<CheckOneRelConocidos, long> _checkOneRelConocidosRepo;
        private readonly IRepository<CheckOneRelFamiliares, long> _checkOneRelFamiliaresRepo;
        private readonly IRepository<CheckOneRelSociedades, long> _checkOneRelSociedadesRepo;
        private readonly IRepository<CheckOneSancionado, long> _checkOneSancionadoRepo;
        private readonly IRepository<CheckOneLicitaciones, long> _checkOneLicitacionesRepo;
        private readonly IRepository<CheckOneSeguros, long> _checkOneSegurosRepo;
        private readonly IRepository<CheckOneSujetoObligado, long> _checkOneSujetoObligadoRepo;
        private readonly IRepository<CheckOneTelefonos, long> _checkOneTelefonosRepo;
        private readonly IRepository<CheckOneTerrorismo, long> _checkOneTerrorismoRepo;

        /// <summary>
        /// Filled by GetAndValidateCheckOneApiSettingsAsync; nothing reads them before that call
        /// has succeeded.
        /// </summary>
        private CheckOneBatchControlConfigDto _choBatchControlConfig;
        private ComplianceDbContext _dbContext;
        private Segment _segment;
        private Abp.UserIdentifier _user;
        private string _executionId;
        private int _tenantId;

        private string _tenantName;

        /// <summary>
        /// Running counters for the current run; RegisterProcessFailureAsync copies them to the
        /// control record, so a failed run still stores the partial counts reached so far.
        /// </summary>
        private int totalPeople;
        private int skippedPeople;
        private int totalEvaluated;
        private int errorsPoople;


        /// <summary>
        /// Resolved lazily on first use and then reused for the rest of the instance's life, so
        /// every query and save in this class goes through the same context.
        /// </summary>
        private ComplianceDbContext DbContext
        {
            get
            {
                if (_dbContext == null)
                {
                    _dbContext = _dbContextProvider.GetDbContext();
                }
                return _dbContext;
            }
        }

        public ChoBatchEvaluationAsyncBackgroundJob(
              INotificationPublisher notificationPublisher
            , IDbContextProvider<ComplianceDbContext> dbContextProvider
            , IObjectMapper objectMapper
            , ISegmentService segmentService
            , IRepository<CheckOne, long> checkOneRepo
            , IRepository<CheckOneBoletines, long> checkOneBoletinesRepo
            , IRepository<CheckOneBancos, long> checkOneBancosRepo
            , IRepository<CheckOneActividades, long> checkOneActividadesRepo
            , IRepository<CheckOneChqRechazados, long> checkOneChqRechazadosRepo
            , IRepository<CheckOneDomicilios, long> checkOneDomiciliosRepo
            , IRepository<CheckOneDomicilioFiscal, long> checkOneDomicilioFiscalRepo
            , IRepository<CheckOneImpuestos, long> checkOneImpuestosRepo
            , IRepository<CheckOneLegales, long> checkOneLegalesRepo
            , IRepository<CheckOneMarcas, long> checkOneMarcasRepo
            , IRepository<CheckOneNoticiasAdversas, long> checkOneNoticiasAdversasRepo
            , IRepository<CheckOnePEP, long> checkOnePEPRepo
            , IRepository<CheckOneQuiebras, long> checkOneQuiebrasRepo
            , IRepository<CheckOneRelaciones, long> checkOneRelacionesRepo
            , IRepository<CheckOneRelConocidos, long> checkOneRelConocidosRepo
            , IRepository<CheckOneRelFamiliares, long> checkOneRelFamiliaresRepo
            , IRepository<CheckOneRelSociedades, long> checkOneRelSociedadesRepo
            , IRepository<CheckOneSancionado, long> checkOneSancionadoRepo
            , IRepository<CheckOneSeguros, long> checkOneSegurosRepo
            , IRepository<CheckOneSujetoObligado, long> checkOneSujetoObligadoRepo
            , IRepository<CheckOneTelefonos, long> checkOneTelefonosRepo
            , IRepository<CheckOneTerrorismo, long> checkOneTerrorismoRepo
            , IRepository<CheckOneLicitaciones, long> checkOneLicitacionesRepo
            , IRepository<CheckOnePersonBatchControlRecord, long> checkOnePersonBatchRepo
            , IRepository<Supplier, long> supplierRepository
            , IRepository<Customer, long> customerRepository
            )
        {
            _objectMapper = objectMapper;
            _notificationPublisher = notificationPublisher;
            _dbContextProvider = dbContextProvider;
            _segmentService = segmentService;

            _checkOnePersonBatchRepo = checkOnePersonBatchRepo;

            _checkOneRepo = checkOneRepo;
            _checkOneBancosRepo = checkOneBancosRepo;
            _checkOneBoletinesRepo = checkOneBoletinesRepo;
            _checkOneActividades = checkOneActividadesRepo;
            _checkOneChqRechazadosRepo = checkOneChqRechazadosRepo;
            _checkOneDomiciliosRepo = checkOneDomiciliosRepo;
            _checkOneDomicilioFiscalRepo = checkOneDomicilioFiscalRepo;
            _checkOneImpuestosRepo = checkOneImpuestosRepo;
            _checkOneLegalesRepo = checkOneLegalesRepo;
            _checkOneMarcasRepo = checkOneMarcasRepo;
            _checkOneNoticiasAdversasRepo = checkOneNoticiasAdversasRepo;
            _checkOnePEPRepo = checkOnePEPRepo;
            _checkOneQuiebrasRepo = checkOneQuiebrasRepo;
            _checkOneRelacionesRepo = checkOneRelacionesRepo;
            _checkOneRelConocidosRepo = checkOneRelConocidosRepo;
            _checkOneRelFamiliaresRepo = checkOneRelFamiliaresRepo;
            _checkOneRelSociedadesRepo = checkOneRelSociedadesRepo;
            _checkOneSancionadoRepo = checkOneSancionadoRepo;
            _checkOneSegurosRepo = checkOneSegurosRepo;
            _checkOneSujetoObligadoRepo = checkOneSujetoObligadoRepo;
            _checkOneTelefonosRepo = checkOneTelefonosRepo;
            _checkOneTerrorismoRepo = checkOneTerrorismoRepo;
            _checkOneLicitacionesRepo = checkOneLicitacionesRepo;

            _supplierRepository = supplierRepository;
            _customerRepository = customerRepository;

            // Source used by L() when the configuration error messages are localized.
            LocalizationSourceName = "Cho";
        }
        [UnitOfWork]
        public override async Task ExecuteAsync(CheckOneExecuteBatchEvaluationArgs args)
        {
            // Every completion or failure notice in this method is sent through this helper to
            // args.User.
            var notifier = new NotificationHelper(_notificationPublisher);

            // Stays null unless a new control record is created, so the finally block writes a
            // service-usage row only on the first run of an execution id, and not on reruns.
            CheckOneServiceUsage loggerObject = null;
            CheckOneBatchControlRecord @record = null;
            bool completed = false;

            // Passed to the report builder with each person's call.
            var src = this.GetType().FullName + ".ExecuteAsync";

            try
            {
                // Throws ConfigurationException or ArgumentException before any control record
                // exists, so in those cases @record is still null and the failure handlers below
                // skip the record update.
                var settings = await GetAndValidateCheckOneApiSettingsAsync(args);


                // Holds the requested total only long enough for GetCheckOneBatchControlRecord to
                // store it on the record; the count is restarted at zero right after.
                totalPeople = args.TotalToProcess;


                //Si es la primera vez que se corre un registro de control se crea,si ya existe se le sube el Estado y se actualiza
                if (GetCheckOneBatchControlRecord(out @record))
                {
                    loggerObject = new CheckOneServiceUsage
                    {
                        TenantId = _tenantId,
                        UserId = _user.UserId,
                        TimestampUtc = Clock.Now.Truncate(),
                        StatusCode = (int)HttpStatusCode.OK,
                        Caller = $"{this.GetType().Name}.ExecuteAsync",
                        TraceId = _executionId,
                        RemoteIP = "0.0.0.0"
                    };
                }


                // Counters restart here so that the totals saved at the end reflect only the rows
                // actually read. Example: 10 rows, 1 deleted, 2 with no identification, 3 already
                // checked while the modified-only flag is on, and 4 evaluated without error give
                // TotalPeople 9, TotalSkippedPeople 5 and TotalEvaluatedPeople 4.
                totalPeople = 0;
                skippedPeople = 0;
                totalEvaluated = 0;
                errorsPoople = 0;

                // Each item is a dictionary keyed by column name; the three columns it must
                // contain were checked during validation.
                var items = _segmentService.GetSegmentedData(_tenantId, _segment);
                // One client is logged in once and then shared by every person in the loop.
                CheckOneClient client = new CheckOneClient(Logger, LocalizationManager, settings);

                //login
                await client.LoginAsync();

                bool searchModifiedPeopleOnly = _choBatchControlConfig.SearchModifiedPeopleOnly;
                bool ignoreProccesed = false;

                foreach (var dict in items)
                {
                    // Deleted rows are not counted at all. A null or non-bool value in this column
                    // makes the unboxing cast throw, which ends the whole batch through the outer
                    // catch.
                    if ((bool)dict[IsDeleted]){ continue; }

                    totalPeople++;

                    // Only a null value counts as missing; an empty string continues on to
                    // evaluation.
                    string identificador = dict[Identification]?.ToString();
                    // An unboxing cast, so the column value must be a boxed long; an int or a null
                    // value throws and ends the batch.
                    long personID = (long)dict[PersonID];

                    if (identificador is not null)
                    {

                        ignoreProccesed = false;

                        //Si es solo para busquedas modificadas, no se reevalúa la persona si existe un check one para esta
                        //En el otro caso, se realiza siempre la evaluación.

                        if (searchModifiedPeopleOnly)
                        {
                            // With the flag on, any existing CheckOne for this tenant and
                            // identification that has a CreatedAt value marks the person as
                            // already processed, and the person is counted as skipped.
                            ignoreProccesed = (await _checkOneRepo.CountAsync(t => t.TenantId == _tenantId && t.Identificador == identificador && t.CreatedAt.HasValue)) > 0;
                            if(ignoreProccesed)
                                skippedPeople++;
                        }

                        if(!ignoreProccesed)
                        {

                            // A new builder is created for each person, but it shares this job's
                            // repositories and object mapper.
                            var evaluator = new CheckOneReportBuilderAsyncBackgroundJob(
                                _notificationPublisher,
                                _checkOneRepo,
                                _checkOneBoletinesRepo,
                                _checkOneBancosRepo,
                                _checkOneActividades,
                                _checkOneChqRechazadosRepo,
                                _checkOneDomicilioFiscalRepo,
                                _checkOneDomiciliosRepo,
                                _checkOneImpuestosRepo,
                                _checkOneLegalesRepo,
                                _checkOneMarcasRepo,
                                _checkOneNoticiasAdversasRepo,
                                _checkOnePEPRepo,
                                _checkOneQuiebrasRepo,
                                _checkOneRelacionesRepo,
                                _checkOneRelConocidosRepo,
                                _checkOneRelFamiliaresRepo,
                                _checkOneRelSociedadesRepo,
                                _checkOneSancionadoRepo,
                                _checkOneSegurosRepo,
                                _checkOneSujetoObligadoRepo,
                                _checkOneTelefonosRepo,
                                _checkOneTerrorismoRepo,
                                _checkOneLicitacionesRepo,

                                _objectMapper);

                            // The placeholder row is inserted first so its id can be passed to the
                            // builder. The same id lets RegisterProcessFailureOnPersonAsync delete
                            // the row if this person fails.
                            long checkOneId = await _checkOneRepo.InsertAndGetIdAsync(new CheckOne
                            {
                                TenantId = args.TenantId,
                                UserId = args.User.UserId,
                                Identificador = identificador
                            });
                            
                            var reportBuilderArgs = new CheckOneReportBuilderArgs()
                            {
                                Plan = args.Plan,
                                TenantId = args.TenantId,
                                TenantName = args.TenantName,
                                User = args.User,
                                CheckOneId = checkOneId
                            };

                            try
                            {
                                // The control record and its ControlId are passed through so the
                                // builder can link its output to this batch execution.
                                await evaluator.ExecuteTaskAsync(client, reportBuilderArgs, settings, src, record.ControlId, record);
                                totalEvaluated++;
                                // Pending changes are flushed after each successful person, before
                                // the loop moves on.
                                await CurrentUnitOfWork.SaveChangesAsync();
                            }
                            catch (StatusCodeException sce)
                            {
                                // A 400 response is treated as a problem with this person only. It
                                // is recorded and the loop goes on to the next row. Any other
                                // status is recorded and then rethrown, which stops the batch; the
                                // outer StatusCodeException handler then marks the control record.
                                errorsPoople++;
                                if (sce.StatusCode == (int)HttpStatusCode.BadRequest)
                                {
                                    // The first error detail's message is parsed as JSON to pull
                                    // out the service's own error text. If that JSON has no error
                                    // field, the exception message is recorded for the person
                                    // instead.
                                    var personIdDetail = sce.Error?.Details.FirstOrDefault()?.Message;
                                    if (personIdDetail != null)
                                    {
                                        // If the detail is not valid JSON, the exception from
                                        // JsonConvert escapes this catch block. The sibling catch
                                        // below does not handle it, so it reaches the outer catch
                                        // (Exception) and ends the batch.
                                        var apiError = (CheckOneAPIError)JsonConvert.DeserializeObject(personIdDetail, typeof(CheckOneAPIError));
                                        if (!string.IsNullOrWhiteSpace(apiError?.error))
                                        {
                                            await RegisterProcessFailureOnPersonAsync(record, personID, checkOneId, apiError.error);
                                        }
                                        else
                                        {
                                            await RegisterProcessFailureOnPersonAsync(record, personID, checkOneId, sce.Message);
                                        }
                                    }
                                    else
                                    {
                                        await RegisterProcessFailureOnPersonAsync(record, personID, checkOneId, sce.Message);
                                    }
                                }
                                else
                                {
                                    await RegisterProcessFailureOnPersonAsync(record, personID, checkOneId, sce.Message);
                                    throw;
                                }
                            }
                            catch (Exception e)
                            {
                                // Any other error in one person's evaluation is recorded for that
                                // person, and its placeholder CheckOne is removed; rethrowing then
                                // stops the whole batch.
                                errorsPoople++;
                                await RegisterProcessFailureOnPersonAsync(record, personID, checkOneId, e.Message);
                                throw;
                            }

                        }
                        // end not ignoring proccesed person
                    }
                    else
                    {
                        // A person with no identification is counted as skipped and also gets a
                        // failure row. No CheckOne was created, so null is passed and nothing is
                        // deleted.
                        skippedPeople++;
                        await RegisterProcessFailureOnPersonAsync(record, personID, null, "La persona no posee número de identificación");
                    }
                }

                // Evaluación finalizada. Se generan las estadísticas y se actualizan los registros.

                @record.TotalPeople = totalPeople;
                // The counters reached at the end of the loop become the final totals.
                // FailureReason is cleared, so a rerun that completes does not keep the messages
                // from an earlier failed run.
                @record.TotalSkippedPeople = skippedPeople;
                @record.TotalErrorsPeople = errorsPoople;
                @record.TotalEvaluatedPeople = totalEvaluated;
                @record.State = ProcessState.Completed;
                @record.EnddedAtUtc = Clock.Now.Truncate();
                @record.FailureReason = null;

                // The record is saved through the cached context, the same one
                // GetCheckOneBatchControlRecord used to load or add it.
                DbContext.CheckOneBatchControlRecords.Update(@record);

                //Se graba la información de evaluación
                //Si hubo error al generar el reporte, se cae todo.
                await DbContext.SaveChangesAsync();
                // Set only after the final save succeeds; the completion notice below depends on
                // it.
                completed = true;

            }
            catch (ConfigurationException cex)
            {
                // A configuration error raised during validation happens before the record exists.
                // In that case RegisterProcessFailureAsync returns at once, and only the log and
                // notification take effect.
                Logger.Error("CheckOne.BatchEvaluationTask - Invalid Configuration", cex);
                await RegisterProcessFailureAsync(@record, $"-> {cex.Message}");
                await notifier.SendNotificationAsync("Cho.BatchEvaluationTask.TaskFailed", args.User, new LocalizableString("Cho.BatchEvaluationTask.TaskFailed", "Cho"), severity: NotificationSeverity.Error);
            }
            catch (StatusCodeException sce)
            {

                // Reached by a non-400 status rethrown from the person loop, or by one raised
                // before the loop, such as during login.
                Logger.Error("CheckOne.BatchEvaluationTask failed with StatusCodeException!", sce);
                await RegisterProcessFailureAsync(@record, $"-> {sce.Message}");
                await notifier.SendNotificationAsync("Cho.BatchEvaluationTask.TaskFailed", args.User, new LocalizableString("Cho.BatchEvaluationTask.TaskFailed", "Cho"), severity: NotificationSeverity.Error);
            }
            catch (PeltafenComplianceException ex)
            {
                
                Logger.Error("CheckOne.BatchEvaluationTask failed with PeltafenComplianceException!", ex);
                await RegisterProcessFailureAsync(@record, $"-> {ex.Message}");
                await notifier.SendNotificationAsync("Cho.BatchEvaluationTask.TaskFailed", args.User, new LocalizableString("Cho.BatchEvaluationTask.TaskFailed", "Cho"), severity: NotificationSeverity.Error);
            }
            catch (ArgumentException ae)
            {
                // Unlike the other handlers, this one does not touch the control record; it only
                // logs and notifies.
                Logger.Error("CheckOne.BatchEvaluationTask failed with ArgumentException!", ae);
                await notifier.SendNotificationAsync("Cho.BatchEvaluationTask.TaskFailed", args.User, new LocalizableString("Cho.BatchEvaluationTask.TaskFailed", "Cho"), severity: NotificationSeverity.Error);
            }
            catch (Exception ex)
            {
                Logger.Error("CheckOne.BatchEvaluationTask failed!", ex);
                // If RegisterProcessFailureAsync throws here (record not found), that exception
                // leaves ExecuteAsync without the failure notice. The finally block still runs.
                await RegisterProcessFailureAsync(@record, $"-> {ex.Message}");
                await notifier.SendNotificationAsync("Cho.BatchEvaluationTask.TaskFailed", args.User, new LocalizableString("Cho.BatchEvaluationTask.TaskFailed", "Cho"), severity: NotificationSeverity.Error);
            }
            finally
            {
                // The usage row keeps the OK status it was given at creation, even when the run
                // failed.
                if (loggerObject is not null)
                {
                    DbContext.CheckOneServicesUsage.Add(loggerObject);
                    await DbContext.SaveChangesAsync();
                }
            }

            //No lanzo la notificación si hubo exception.
            if (completed)
                await notifier.SendNotificationAsync("Cho.BatchEvaluationTask.TaskCompleted", args.User, new LocalizableString("Cho.BatchEvaluationTask.TaskCompleted", "Cho"), severity: NotificationSeverity.Info); 
            
        }

        /// <summary>
        /// Writes one per-person failure row linked to the control record. When a placeholder
        /// CheckOne id is given, that row is deleted so a failed person leaves no CheckOne behind.
        /// With a null record it does nothing.
        /// </summary>
        private async Task RegisterProcessFailureOnPersonAsync(CheckOneBatchControlRecord @record, long personID, long? checkOneId, string failureReason)
        {
            if (record == null)
            {
                return;
            }

            await _checkOnePersonBatchRepo.InsertAsync(new CheckOnePersonBatchControlRecord
            {
                ControlRecordId = @record.Id,
                PersonId = personID,
                FailureReason = failureReason,
                TenantId = _tenantId,
                CreatedOnUtc = Clock.Now.Truncate()
            });

            if (checkOneId.HasValue)
            {
                // Deleted through the repository, so the effect follows the repository's own
                // delete behavior for CheckOne.
                await _checkOneRepo.DeleteAsync(t => t.Id == checkOneId);
            }
        }
        /// <summary>
        /// Marks the control record as failed and stores the current counters. The record is
        /// reloaded by id, and the new reason is appended as a new line after any earlier reasons.
        /// Example: an existing "-&gt; a" plus a new "-&gt; b" become two lines. A null record
        /// (validation failed first) makes this a no-op.
        /// </summary>
        private async Task RegisterProcessFailureAsync(CheckOneBatchControlRecord @record, string failureReason)
        {
            if (record == null)
            {
                return;
            }

            var src = this.GetType().FullName + ".RegisterProcessFailureAsync";

            var existingRecord = await DbContext.CheckOneBatchControlRecords.FirstOrDefaultAsync(x => x.Id == record.Id);
            if (existingRecord == null)
            {
                // Raised from inside the outer catch handlers, so it leaves ExecuteAsync instead
                // of being handled there.
                throw new PeltafenComplianceException($"CheckOneBatchControlRecord: {record.Id} not found!", src);
            }

            var failureLogBuilder = new StringBuilder(existingRecord.FailureReason ?? string.Empty);
            failureLogBuilder.AppendLine(failureReason);

            //Se actualiza el estado del control a Errores
            existingRecord.State = ProcessState.Errors;
            existingRecord.FailureReason = failureLogBuilder.ToString();
            existingRecord.TotalPeople = totalPeople;
            existingRecord.TotalSkippedPeople = skippedPeople;
            existingRecord.TotalErrorsPeople = errorsPoople;
            existingRecord.TotalEvaluatedPeople = totalEvaluated;

            DbContext.CheckOneBatchControlRecords.Update(existingRecord);

            //Se graba la información de evaluación
            //Si hubo error al generar el reporte, se cae todo.
            await DbContext.SaveChangesAsync();
        }
        /// <summary>
        /// Looks up the record by execution id, control config id and tenant. A match found means
        /// this is a rerun: the record is set back to Processing, its reason is cleared, and the
        /// method returns false. Otherwise a new Processing record is added and the method returns
        /// true. Both paths save synchronously, so the record has its Id before any person row
        /// refers to it.
        /// </summary>
        private bool GetCheckOneBatchControlRecord(out CheckOneBatchControlRecord record)
        {
            record = DbContext.CheckOneBatchControlRecords.FirstOrDefault(x => x.ExecutionId == _executionId && x.ControlId == _choBatchControlConfig.Id && x.TenantId == _tenantId );
            if (record != null)
            {
                record.State = ProcessState.Processing;
                record.FailureReason = null;
                // At this point totalPeople still holds args.TotalToProcess, since the counters
                // are zeroed only after this call returns.
                record.TotalPeople = totalPeople;
                DbContext.CheckOneBatchControlRecords.Update(record);
                DbContext.SaveChanges();
                return false;
            }

            // One truncated timestamp is used for both creation and start, so the two are equal on
            // a new record.
            var currentDate = Clock.Now.Truncate();
            record = new CheckOneBatchControlRecord
            {
                ExecutionId = _executionId,
                ControlId = _choBatchControlConfig.Id,
                TenantId = _tenantId,
                State = ProcessState.Processing,
                CreatedBy = _user.UserId,
                CreatedOnUtc = currentDate,
                StartedOnUtc = currentDate,
                EnddedAtUtc = null,
                TotalPeople = totalPeople,
                FailureReason = null
            };

            DbContext.CheckOneBatchControlRecords.Add(record);
            DbContext.SaveChanges();
            return true;
        }
        /// <summary>
        /// Reads the three service settings at application level, then checks the arguments in a
        /// fixed order, storing each checked value in its field. It loads the tenant's control
        /// config and resolves its segment. It throws ConfigurationException for missing settings,
        /// config or segment, and ArgumentException for bad arguments.
        /// </summary>
        private async Task<ExternalServiceEndpoint> GetAndValidateCheckOneApiSettingsAsync(CheckOneExecuteBatchEvaluationArgs args)
        {
            var src = this.GetType().FullName + ".ExecuteAsync";

            var settings = new ExternalServiceEndpoint
            {
                BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Cho.Cho.BaseUri", false),
                UserName = await SettingManager.GetSettingValueForApplicationAsync("Cho.Cho.UserName", false),
                Password = await SettingManager.GetSettingValueForApplicationAsync("Cho.Cho.Password", false),
            };
            // All three settings must be non-blank; any one missing stops the job before any
            // argument is checked.
            if (string.IsNullOrWhiteSpace(settings.BaseUri) || string.IsNullOrWhiteSpace(settings.UserName) || string.IsNullOrWhiteSpace(settings.Password))
            {
                throw new ConfigurationException(L("Cho.Notif.CheckOneApiNotConfigured"));
            }

            // Tenant ids of zero or below are rejected.
            if (args.TenantId <= 0)
            {
                throw new ArgumentException("Falta args. TenantId!");
            }
            _tenantId = args.TenantId;

            if (args.TenantName == null)
            {
                throw new ArgumentException("Falta args. TenantName!");
            }
            _tenantName = args.TenantName;

            if (args.User == null)
            {
                throw new ArgumentException("Falta args. User!");
            }
            _user = args.User;

            if (string.IsNullOrWhiteSpace(args.ExecutionId))
            {
                throw new ArgumentException("Falta args.ExecutionId");
            }
            _executionId = args.ExecutionId;

            long batchControlConfigId = 0;

            // Only the first argument with this name is used.
            var idsArg = args.Args.FirstOrDefault(x => x.Name == "CheckOneBatchControlConfig");
            if (idsArg == null)
            {
                throw new ArgumentException("Falta arg: CheckOneBatchControlConfig");
            }
            else if (!long.TryParse(idsArg.Value, out batchControlConfigId) || batchControlConfigId <= 0)
            {
                throw new ArgumentException("Invalid arg: CheckOneBatchControlConfig");
            }

            // The filter also requires the tenant to match, so a config id that belongs to another
            // tenant is reported as not found.
            var @config = await DbContext.CheckOneBatchControlConfigs
                .FirstOrDefaultAsync(x => x.Id == batchControlConfigId && x.TenantId == _tenantId);

            if (config == null)
            {
                throw new ConfigurationException($"{L("Cho.BatchEvaluationTask.Error.BatchControlConfigNotFound")} CheckOneBatchControlConfig.Id = {batchControlConfigId}", src);
            }

            //obtengo el query.
            _choBatchControlConfig = _objectMapper.Map<CheckOneBatchControlConfigDto>(config);

            // The segment is looked up by the name stored in the config; the rows processed later
            // come from this segment.
            _segment = await new SegmentDiscoverer().FindAsync(_tenantId, _choBatchControlConfig.SegmentName);
            if (_segment == null)
            {
                throw new ConfigurationException($"{L("Cho.BatchEvaluationTask.Error.SegmentNotFound")} SegmentName = {_choBatchControlConfig.SegmentName}", src);
            }

            // The null-conditional comparison throws only when a column list exists and lacks the
            // column. A null Columns list yields null, which is not equal to false, so it passes
            // this check.
            if (_segment.Statement.Columns?.Any(x => x.Name == PersonID) == false)
            {
                throw new ConfigurationException($"{L("Cho.BatchEvaluationTask.Error.SegmentColumnNotFound")} ColumnName = {PersonID}", src);
            }
            if (_segment.Statement.Columns?.Any(x => x.Name == IsDeleted) == false)
            {
                throw new ConfigurationException($"{L("Cho.BatchEvaluationTask.Error.SegmentColumnNotFound")} ColumnName = {IsDeleted}", src);
            }
            if (_segment.Statement.Columns?.Any(x => x.Name == Identification) == false)
            {
                throw new ConfigurationException($"{L("Cho.BatchEvaluationTask.Error.SegmentColumnNotFound")} ColumnName = {Identification}", src);
            }

            // Returned to ExecuteAsync, which uses it to build the service client.
            return settings;
        }
    }
}

/*
 * Runs a tenant background job that scores every row of a configured segment against a risk matrix
 * and stores the results. ExecuteAsync first turns the job arguments into instance fields and
 * marks the execution as executing. It then loads the batch configuration, its matrix and its
 * segment, and narrows the segment to rows not yet assessed in this execution. The rows are spread
 * across Parallel.ForEach: each row is evaluated in its own unit of work by a per-thread
 * RiskAssessmentService, then written by the customer or supplier register method over its own SQL
 * connection and transaction. A history record keeps the state and counts, and each outcome ends
 * with a status update and a notification to the requesting user. ProcessArguments must run first,
 * because every later step reads the fields it sets.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Timing;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Notifications.Dto;
using Peltafen.Compliance.RiskMatrix.Operational;
using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.RiskMatrix
{
    /// <summary>
    /// Registered as a transient dependency, so each resolution gets a fresh instance. That matters
    /// because the run keeps its configuration, segment and identifiers in instance fields.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class RiskAssessmentAsyncBackgroundJob : AgentAsyncBackgroundJobBase<JobArgs>, ITransientDependency
    {
        /// <summary>
        /// Segment column that holds each entity's key. LoadAndValidateConfigurationAsync requires
        /// it, each row reads it as a long, and the register methods use it as the key column in
        /// their UPDATE filters.
        /// </summary>
        private const string IdColumnName = "Id";

        /// <summary>
        /// Used as the prefix of every failure and cancellation log line in ExecuteAsync.
        /// </summary>
        public const string TaskName = "RiskMatrix.RiskAssessmentJob";
        /// <summary>
        /// Name of the job argument that ProcessArguments parses as a long into _configurationId.
        /// </summary>
        public const string ConfigurationIdArgName = "ConfigurationId";

        /// <summary>
        /// Counts and reads the segment rows; the narrowed _segment is passed to it twice, once for
        /// the count and once for the data.
        /// </summary>
        private readonly ISegmentService _segmentService;
        /// <summary>
        /// Set only by ProcessArguments; LoadAndValidateConfigurationAsync uses it together with
        /// the tenant id to find the batch configuration.
        /// </summary>
        private long _configurationId;
        /// <summary>
        /// Loaded by LoadAndValidateConfigurationAsync and then extended in place by ExecuteAsync
        /// with the execution filter, so the count and the data queries both see the extra
        /// condition.
        /// </summary>
        private Data.Segments.Segment _segment = null;
        /// <summary>
        /// Assigned once during configuration loading and afterwards only read, including
        /// concurrently by every worker thread in the parallel loop.
        /// </summary>
        private RiskAssessmentBatchConfig _config = null;

        public RiskAssessmentAsyncBackgroundJob(ISegmentService segmentService)
        {
            // Makes the L(...) lookups in this class resolve against the "RiskMatrix" source; the
            // one global message uses LS with "Globals" explicitly.
            LocalizationSourceName = "RiskMatrix";
            _segmentService = segmentService;
        }

        public override async Task ExecuteAsync(JobArgs args)
        {
            // This check sits outside the try, so a null argument escapes without a status update,
            // history write or notification.
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            // Shared by all worker threads and changed only through Interlocked, so each processed
            // row gets a distinct number for progress reporting.
            int count = 0;
            var sw = Stopwatch.StartNew();
            // Stays null until GetAndInitializeHistoryRecord runs. Failures raised while reading
            // arguments or loading configuration therefore reach RegisterProcessFailureAsync with
            // null, and it returns without writing.
            RiskAssessmentBatchHistory record = null;

            try
            {
                //Load and validate parameters
                ProcessArguments(args);

                //Register execution
                await StatusService.SetExecutionExecutingAsync(_tenantId, _executionId);

                // Resolved with the tenant and execution ids as constructor arguments. It is used
                // here only to validate the matrix and is released in the finally below; the
                // parallel loop resolves its own instances.
                var service = IocManager.Instance.Resolve<RiskAssessmentService>(new { tenantId = _tenantId, executionId = _executionId });
                try
                {
                    //Initial validations
                    await LoadAndValidateConfigurationAsync(service);

                    //Check if the task is cancelled by the user, so stop this process.
                    if (await StatusService.IsCancellationRequestedAsync(_tenantId, _executionId))
                    {
                        // This runs before the segment is changed and before the history record
                        // exists, so the cancellation handler has nothing else to undo.
                        throw new OperationCanceledException();
                    }

                    //Complete the speficied segment statement with executionId condition
                    {
                        // The group is joined with And only when the segment already has
                        // conditions; otherwise None avoids a leading operator. Its two predicates
                        // keep rows whose RiskAssessmentId compares equal to null, or whose
                        // RiskAssessmentId is not among the RM.RiskAssessment ids stamped with
                        // this BatchExecutionId. As a result, rows already linked to an assessment
                        // from this execution drop out when the same execution is re-entered.
                        var conditions = new SearchCondition()
                        {
                            Relation = _segment.Statement.WhereConditions.Count > 0 ? RelationalOperator.And : RelationalOperator.None
                        };
                        conditions.Predicates.Add(new ValuePredicate(new PredicateColumn("RiskAssessmentId"), ComparisonOperator.Equal, null, true));
                        // Single quotes in the execution id are doubled before it goes inside the
                        // SQL literal. For example, ab'c becomes 'ab''c'.
                        conditions.Predicates.Add(new SqlPredicate(RelationalOperator.Or, new PredicateColumn("RiskAssessmentId"), ComparisonOperator.NotIn,
                            "(select [Id] from [RM].[RiskAssessment] where [BatchExecutionId] = '" + _executionId.Replace("'", "''") + "')", false));
                        // Appended to the loaded segment statement, so CountSegmentedData and
                        // GetSegmentedData below both apply it.
                        _segment.Statement.WhereConditions.Add(conditions);
                    }

                    //Create history record
                    record = GetAndInitializeHistoryRecord();
                    // Both counters start from the values stored in history, so a re-entered
                    // execution adds to earlier counts instead of restarting at zero. Worker
                    // threads increment them only through Interlocked.
                    int processTotal = record.Total;
                    int processEvaluated = record.Evaluated;

                    //Segment the data
                    var total = _segmentService.CountSegmentedData(_tenantId, _segment);
                    // A zero count skips the whole loop, logs a warning, and still records success
                    // with the unchanged counters.
                    if (total > 0)
                    {
                        var data = _segmentService.GetSegmentedData(_tenantId, _segment);

                        //Evaluate people risk assessment
                        var po = new ParallelOptions()
                        {
                            MaxDegreeOfParallelism = Convert.ToInt32(Math.Ceiling(Environment.ProcessorCount * 0.75 * 2.0))
                        };

                        // The limit set above is ceil(ProcessorCount × 0.75 × 2.0). For example, 8
                        // processors give 12 and 3 processors give 4.5, rounded up to 5.
                        TaskLogger($"Starting parallel process with MaxDegreeOfParallelism: {po.MaxDegreeOfParallelism}", LogSeverity.Warn);

                        // Each worker thread lazily resolves its own service with the same tenant
                        // and execution ids. trackAllValues is true so the finally block can
                        // enumerate and release every instance that was created.
                        var threadsvc = new ThreadLocal<RiskAssessmentService>(() =>
                        {
                            return IocManager.Instance.Resolve<RiskAssessmentService>(new { tenantId = _tenantId, executionId = _executionId });
                        }, true);
                        try
                        {
                            // An exception thrown in the body stops further iterations and
                            // surfaces as an AggregateException. The catch below rethrows its
                            // first inner exception so that the typed handlers, including the
                            // cancellation handler, can match it.
                            Parallel.ForEach(data, po, item =>
                            {
                                //Check if the task is cancelled by the user, so stop this process.
                                if (StatusService.IsCancellationRequested(_tenantId, _executionId))
                                {
                                    // Checked synchronously for every row, so a cancellation
                                    // request stops the loop within one row per thread.
                                    throw new OperationCanceledException();
                                }

                                RiskAssessment assessment = null;
                                // Numbers are 1-based and unique across threads. They are taken
                                // before the skip check, so skipped rows also advance progress.
                                var c = Interlocked.Increment(ref count);
                                // Counts every row reached, including rows that the modified-only
                                // check skips; only processEvaluated depends on a committed write.
                                Interlocked.Increment(ref processTotal);

                                //Do not use same dataset, use each own for parallel.
                                using (var dbapi = new SqlServerApi(GetDbConnection(_tenant)))
                                {
                                    // With ModifiedEntitiesOnly, the row is compared with the
                                    // creation time of its current assessment for this matrix.
                                    // When no assessment exists, the lookup returns null and the
                                    // row is always evaluated.
                                    if (_config.ModifiedEntitiesOnly)
                                    {
                                        //check 'lastmodifiedtime' for operational tables related to customer or supplier.
                                        var lastassessmentTime = GetLastAssessmentTime(dbapi, _config.Matrix, (long)item[IdColumnName]);
                                        if (lastassessmentTime != null)
                                        {
                                            // The row's latest known change is the maximum of
                                            // CreationTime and whichever of the two modification
                                            // times are present.
                                            var creationtime = item.GetValueOrDefault<DateTime>("CreationTime");
                                            var lastmodifiedtime = item.GetValueOrDefault<DateTime?>("LastModificationTime");
                                            var systemlastmodifiedtime = item.GetValueOrDefault<DateTime?>("SystemLastModificationTime");

                                            var recordDates = new List<DateTime>() { creationtime };
                                            if (lastmodifiedtime.HasValue)
                                                recordDates.Add(lastmodifiedtime.Value);
                                            if (systemlastmodifiedtime.HasValue)
                                                recordDates.Add(systemlastmodifiedtime.Value);

                                            // For example, with creation at t5, modification at t8
                                            // and last assessment at t9, the maximum is t8. Since
                                            // t8 < t9, the row is skipped. A modification at t9 is
                                            // not earlier, so that row would be evaluated.
                                            var maxRecordDate = recordDates.Max();

                                            //If the last assessmend date is after the latest modification date for the current entity, then don't ejecute an evaluation !
                                            if (maxRecordDate < lastassessmentTime.Value)
                                            {
                                                // Returning from the body skips only this row; the
                                                // progress update at the end of the body is also
                                                // skipped for it.
                                                return;
                                            }
                                        }
                                    }

                                    try
                                    {
                                        //Execute the evaluation in a separate context
                                        var sw2 = Stopwatch.StartNew();
                                        // Each evaluation gets its own unit of work with the
                                        // tenant set. Complete runs in the finally, so the unit of
                                        // work is completed even when ExecuteRiskEvaluation
                                        // throws; the exception still propagates afterwards.
                                        using (var unitofWork = UnitOfWorkManager.Begin())
                                        {
                                            using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                                            {
                                                using (var context = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                                                {
                                                    try
                                                    {
                                                        // Runs on this thread's own service instance. A null
                                                        // result means there is nothing to register, and the
                                                        // write block below is skipped.
                                                        assessment = threadsvc.Value.ExecuteRiskEvaluation(context, _config.Matrix, (long)item[IdColumnName],
                                                            _config.NotRegisterIfEqualsToLast);
                                                    }
                                                    finally
                                                    {
                                                        unitofWork.Complete();
                                                        sw2.Stop();
                                                        // Only durations of 10 ms or more are logged.
                                                        if (sw2.ElapsedMilliseconds > 9)
                                                        {
                                                            TaskLogger($"[PERF] Risk assessment took {sw2.ElapsedMilliseconds}ms", LogSeverity.Warn);
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // Writing uses the dbapi created for this row, not the EF
                                        // context, inside one transaction. The assessment, its
                                        // concepts, the previous-link update and the entity update
                                        // are committed together or rolled back together.
                                        if (assessment != null)
                                        {
                                            var sw3 = Stopwatch.StartNew();
                                            try
                                            {
                                                dbapi.OpenConnection();
                                                dbapi.BeginTransaction();
                                                // Only Customer and Supplier targets are written.
                                                // Any other target throws inside the transaction, is
                                                // rolled back, and ends the run through the
                                                // PeltafenComplianceException handler.
                                                if (_config.Matrix.TargetEntity == MatrixTargetEntity.Customer)
                                                {
                                                    //Save the register: rm.RiskAssessment (and related records);
                                                    RegisterCustomerRiskEvaluation(dbapi, _config.Matrix, assessment);
                                                }
                                                else if (_config.Matrix.TargetEntity == MatrixTargetEntity.Supplier)
                                                {
                                                    //Save the register: rm.RiskAssessment (and related records);
                                                    RegisterSupplierRiskEvaluation(dbapi, _config.Matrix, assessment);
                                                }
                                                else
                                                {
                                                    throw new PeltafenComplianceException($"Target entity {_config.Matrix.TargetEntity} not supported.");
                                                }
                                                dbapi.CommitTransaction();

                                                // Counts only rows whose writes were committed.
                                                Interlocked.Increment(ref processEvaluated);
                                            }
                                            catch (Exception)
                                            {
                                                // After the rollback the exception is rethrown,
                                                // which stops the parallel loop.
                                                dbapi.RollbackTransaction();
                                                throw;
                                            }
                                            finally
                                            {
                                                // Runs after either commit or rollback, so each
                                                // row's connection is closed before the next row
                                                // opens its own.
                                                dbapi.CloseConnection();
                                                sw3.Stop();
                                                if (sw3.ElapsedMilliseconds > 9)
                                                {
                                                    TaskLogger($"[PERF] Register assessment took {sw3.ElapsedMilliseconds}ms", LogSeverity.Warn);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Logs the entity id and rethrows, so one failing entity
                                        // fails the whole run.
                                        TaskLogger($"Risk assessment failed for person: {item[IdColumnName]}", ex, LogSeverity.Error);
                                        throw;
                                    }
                                }

                                //Update execution progress
                                if (c % 1000 == 0)
                                {
                                    // Because each c is unique, each multiple of 1000 is reported
                                    // by exactly one thread. For example, at c = 3000 the log
                                    // reads "3000/total".
                                    TaskLogger($"Processed so far: {c}/{total}.", LogSeverity.Info);
                                    var statusText = L("RiskAssessmentAsyncBackgroundJob.Msg.StatusText", c, total);
                                    StatusService.SetExecutionStatusText(_tenantId, _executionId, statusText);
                                }
                            });
                        }
                        catch (AggregateException e)
                        {
                            //remove AggregateException and just show the real inner exception
                            throw e.InnerException;
                        }
                        finally
                        {
                            //dispose resources.
                            if (threadsvc != null && threadsvc.Values.Count > 0)
                            {
                                // Releases every per-thread service, whether the loop completed,
                                // was cancelled or failed.
                                foreach (var svc in threadsvc.Values)
                                {
                                    IocManager.Instance.Release(svc);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Success is still registered below, with the counters as loaded from
                        // history.
                        TaskLogger("Segment returns no records to evaluate.", LogSeverity.Warn);
                    }

                    //Set the record as completed
                    await RegisterProcessSuccessAsync(record, processTotal, processEvaluated);

                    //Report success
                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Success);
                    // Sent to the user who requested the job, with the configuration name in the
                    // message.
                    await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = L("RiskAssessmentAsyncBackgroundJob.Msg.Success", _config.Name),
                        TenantId = _tenantId,
                        UserIds = new long[] { _userIdentifier.UserId }
                    });
                }
                finally
                {
                    // Releases the validation service on both success and failure, before the
                    // outer handlers run.
                    IocManager.Instance.Release(service);
                }
            }
            catch (ValidationException valex)
            {
                // Validation failures notify with Warn severity and the exception text. Unlike the
                // last two handlers, the history and status calls here are not wrapped, so an
                // exception in them propagates after the finally logs the duration.
                TaskLogger(TaskName + " failed with ValidationException", valex, LogSeverity.Error);
                await RegisterProcessFailureAsync(record, "-> " + valex.Message);
                
                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Error, valex.Message);

                await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = valex.Message,
                    TenantId = _tenantId,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = Abp.Notifications.NotificationSeverity.Warn
                });
            }
            catch (ConfigurationException cnfgex)
            {
                // Raised when the configuration, the segment or the segment's Id column is
                // missing. The history record is still null at that point, so
                // RegisterProcessFailureAsync writes nothing.
                TaskLogger(TaskName + " failed with ConfigurationException", cnfgex, LogSeverity.Error);
                await RegisterProcessFailureAsync(record, "-> " + cnfgex.Message);

                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Error, cnfgex.Message);

                await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = cnfgex.Message,
                    TenantId = _tenantId,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = Abp.Notifications.NotificationSeverity.Error
                });
            }
            catch (PeltafenComplianceException wsex)
            {
                // Covers history tenant or batch mismatches, unsupported target entities, and a
                // history row missing during registration. In the mismatch case the record is
                // still null, so no history is written.
                TaskLogger(TaskName + " failed with PeltafenComplianceException", wsex, LogSeverity.Error);
                await RegisterProcessFailureAsync(record, "-> " + wsex.Message);

                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Error, wsex.Message);

                await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = wsex.Message,
                    TenantId = _tenantId,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = Abp.Notifications.NotificationSeverity.Error
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation updates only the execution status. The history record keeps the
                // Executing state that GetAndInitializeHistoryRecord set.
                TaskLogger(TaskName + " cancelled as user requested", LogSeverity.Warn);

                await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Cancelled);

                // The null-conditional keeps the message formattable even if _config was never
                // loaded.
                var message = string.Format(L("EntityRiskAssessmentAsyncBackgroundJob.TaskCancelled"), _config?.Name);

                await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = message,
                    TenantId = _tenantId,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = Abp.Notifications.NotificationSeverity.Warn
                });
            }
            catch (ArgumentException ex)
            {
                // Reached by ProcessArguments failures, so the record is null and the history call
                // returns early. Each write is wrapped so that a failure to record state still
                // lets the notification go out.
                TaskLogger(TaskName + " failed with ArgumentException", ex, LogSeverity.Error);
                try { await RegisterProcessFailureAsync(record, "-> " + ex.Message); }
                catch (Exception rex) { TaskLogger(TaskName + " failed to register history failure", rex, LogSeverity.Error); }

                //Write to execution state table
                try { await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Error, ex.Message); }
                catch (Exception fex) { TaskLogger(TaskName + " failed to register state", fex, LogSeverity.Error); }

                // The user gets a generic global message rather than the exception text.
                var message = LS("Globals", "Msg.BackgroundJobFailedWithArgumentException");

                await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = message,
                    TenantId = _tenantId,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = Abp.Notifications.NotificationSeverity.Error
                });
            }
            catch (Exception ex)
            {
                // Any other exception gets the same guarded history and status writes, and a Fatal
                // notification with a generic localized message.
                TaskLogger(TaskName + " failed", ex, LogSeverity.Error);
                try { await RegisterProcessFailureAsync(record, "-> " + ex.Message); }
                catch (Exception rex) { TaskLogger(TaskName + " failed to register history failure", rex, LogSeverity.Error); }

                //Write to execution state table
                try { await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Error, ex.Message); }
                catch (Exception sex) { TaskLogger(TaskName + " failed to register state", sex, LogSeverity.Error); }

                await DispatchNotificationAsync(_tenant, new WorkerNotificationData()
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = L("RiskAssessmentAsyncBackgroundJob.Msg.Failed"),
                    TenantId = _tenantId,
                    UserIds = new long[] { _userIdentifier.UserId },
                    Severity = Abp.Notifications.NotificationSeverity.Fatal
                });
            }
            finally
            {
                sw.Stop();
                // The parts are not zero-padded. For example, 1 h 5 min 3 s 42 ms prints as
                // 0.1:5:3.42.
                TaskLogger($"Process completed: {sw.Elapsed.Days}.{sw.Elapsed.Hours}:{sw.Elapsed.Minutes}:{sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds}", LogSeverity.Info);
            }

        }

        /// <summary>
        /// Returns an untracked copy of the history row for this execution. If no row exists, it
        /// creates one as Pending. If a row exists, it first checks that the row matches this
        /// tenant and configuration. Then it moves the row to Executing. It must run after
        /// configuration loading because it reads _config.Id.
        /// </summary>
        private RiskAssessmentBatchHistory GetAndInitializeHistoryRecord()
        {
            TaskLogger($"GetAndInitializeHistoryRecord - START", LogSeverity.Debug);
            try
            {
                RiskAssessmentBatchHistory record;
                var now = Clock.Now.Truncate();
                using (var unitofWork = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    {
                        using (var context = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                        {

                            // Looked up by execution id alone, which is why the tenant and batch
                            // checks below are needed before the row is reused.
                            record = context.RiskAssessmentBatchHistory.FirstOrDefault(x => x.ExecutionId == _executionId);

                            //Verify that existing record is for the current tenant and config id.
                            if (record != null)
                            {
                                if (record.TenantId != _tenantId)
                                    throw new PeltafenComplianceException("RiskAssessmentBatchHistory tenant missmatch!");
                                if (record.AssessmentBatchId != _config.Id)
                                    throw new PeltafenComplianceException("RiskAssessmentBatchHistory assessment batch id missmatch!");
                            }

                            //Create if not exists
                            if (record == null)
                            {
                                TaskLogger("Creating history record because it does not exists.", LogSeverity.Warn);
                                context.RiskAssessmentBatchHistory.Add(new RiskAssessmentBatchHistory()
                                {
                                    TenantId = _tenantId,
                                    ExecutionId = _executionId,
                                    AssessmentBatchId = _config.Id,
                                    ProcessState = ProcessState.Pending,
                                    StartedOnUtc = null,
                                    EndedAtUtc = null,
                                    Total = 0,
                                    Evaluated = 0,
                                    FailureReason = null
                                });
                                // After saving, tracked entities are detached and the row is read
                                // back, so the code continues with the stored row and its
                                // generated Id rather than the added instance.
                                context.SaveChanges();
                                context.DetachAllEntities();

                                record = context.RiskAssessmentBatchHistory.FirstOrDefault(x => x.ExecutionId == _executionId);
                            }

                            //Update
                            if (record.ProcessState == ProcessState.Pending)
                            {
                                // Only a Pending row gets its start time. A re-entered execution
                                // keeps the time from its first start.
                                record.StartedOnUtc = now;
                            }
                            else
                            {
                                TaskLogger("Re-entring process for: " + _executionId, LogSeverity.Warn);
                            }
                            record.ProcessState = ProcessState.Executing;
                            // Cleared at every start so that a failure reason from an earlier
                            // attempt is not carried forward.
                            record.FailureReason = null;

                            context.RiskAssessmentBatchHistory.Update(record);
                            context.SaveChanges();
                            context.DetachAllEntities();

                            // Read with AsNoTracking so the returned object does not depend on the
                            // context being disposed. The caller uses its Id, Total and Evaluated.
                            record = context.RiskAssessmentBatchHistory.AsNoTracking().FirstOrDefault(x => x.ExecutionId == _executionId);

                            unitofWork.Complete();
                            return record;
                        }
                    }
                }
            }
            finally
            {
                TaskLogger($"GetAndInitializeHistoryRecord - End", LogSeverity.Debug);
            }
        }

        /// <summary>
        /// Returns the CreationTime of the assessment that has no NextAssessmentId for this matrix
        /// and entity, or null when none exists. The register methods keep that condition true only
        /// for the latest assessment in a chain.
        /// </summary>
        private DateTime? GetLastAssessmentTime(SqlServerApi dbapi, MatrixConfiguration matrix, long entityId)
        {
            TaskLogger($"GetLastAssessmentTime - START", LogSeverity.Info);
            try
            {
                using (var cmd = dbapi.CreateCommand())
                {
                    // Customer targets filter on CustomerId; every other target filters on
                    // SupplierId. The column name comes from nameof, and both values are passed as
                    // BigInt parameters.
                    var fieldname = matrix.TargetEntity == MatrixTargetEntity.Customer ? nameof(RiskAssessment.CustomerId) : nameof(RiskAssessment.SupplierId);
                    cmd.CommandText = @"SELECT TOP(1) [CreationTime] FROM [RM].[RiskAssessment]
                                    WHERE [MatrixId] = @p_MatrixId
                                      AND [" + fieldname + @"] = @p_EntityId
                                      AND [NextAssessmentId] IS NULL";
                    cmd.Parameters.Add(new SqlParameter("@p_MatrixId", System.Data.SqlDbType.BigInt) { Value = matrix.Id });
                    cmd.Parameters.Add(new SqlParameter("@p_EntityId", System.Data.SqlDbType.BigInt) { Value = entityId });

                    TaskLogger(cmd, $"Getting last assessment for {matrix.TargetEntity}: {entityId}...", LogSeverity.Debug);

                    var sw = Stopwatch.StartNew();
                    var val = dbapi.ExecuteScalar(cmd);
                    sw.Stop();
                    // As elsewhere, only calls of 10 ms or more are logged.
                    if (sw.ElapsedMilliseconds > 9)
                    {
                        TaskLogger($"[PERF] GetLastAssessmentTime took {sw.ElapsedMilliseconds}ms", LogSeverity.Warn);
                    }

                    // ExecuteScalar gives null when no row matches and DBNull when the column is
                    // null. Both map to null, which tells the caller to evaluate.
                    return val != null && val is not DBNull ? Convert.ToDateTime(val) : null;
                }
            }
            finally
            {
                TaskLogger($"GetLastAssessmentTime - END", LogSeverity.Info);
            }
        }
        
        /// <summary>
        /// Loads the batch configuration with its Matrix for this tenant, validates the matrix
        /// through the service, finds the named segment, and checks that the segment exposes the Id
        /// column. Each missing piece raises a ConfigurationException. The unit of work is
        /// completed in the finally even when a check throws.
        /// </summary>
        private async Task LoadAndValidateConfigurationAsync(RiskAssessmentService service)
        {
            TaskLogger($"LoadAndValidateConfigurationAsync - START", LogSeverity.Info);
            try
            {
                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    {
                        using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                        {
                            try
                            {
                                // Filtering by both id and tenant means a configuration id from
                                // another tenant counts as not found.
                                var config = await cntx.RiskAssessmentBatchConfig
                                    .AsNoTracking()
                                    .Include(p => p.Matrix)
                                    .FirstOrDefaultAsync(x => x.Id == _configurationId && x.TenantId == _tenantId);
                                // Stored before the null check. From here on, the worker threads
                                // read it without locking.
                                _config = config;
                                if (_config == null)
                                    throw new ConfigurationException(L("RiskAssessmentAsyncBackgroundJob.Val.ConfigurationNotFound", _configurationId));

                                //Call general validations on configuration.
                                service.ValidateMatrixConfiguration(_config.Matrix);

                                //Check segment 
                                _segment = await new SegmentDiscoverer().FindAsync(_tenantId, _config.SegmentName);
                                if (_segment == null)
                                {
                                    throw new ConfigurationException(L("RiskAssessmentAsyncBackgroundJob.Val.Segment.NotFound", _config.SegmentName));
                                }
                                // The Id check applies only when the statement lists columns; a
                                // null column list passes.
                                if (_segment.Statement.Columns != null && !_segment.Statement.Columns.Any(x => x.Name == IdColumnName))
                                {
                                    throw new ConfigurationException(L("RiskAssessmentAsyncBackgroundJob.Val.Segment.NoIdColumn", _config.SegmentName));
                                }
                            }
                            finally
                            {
                                await uow.CompleteAsync();
                            }
                        }
                    }
                }
            }
            finally
            {
                TaskLogger($"LoadAndValidateConfigurationAsync - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Validates the arguments in a fixed order (tenant, execution id, user, configuration id)
        /// and throws ArgumentException at the first gap. Fields set before a failure stay set for
        /// the handlers.
        /// </summary>
        private void ProcessArguments(JobArgs args)
        {
            if (args.TenantId <= 0)
            {
                throw new ArgumentException("Missing args.TenantId!");
            }
            _tenantId = args.TenantId;
            // Resolved right after the id check because the catch handlers pass _tenant to every
            // notification.
            _tenant = GetTenant(_tenantId);

            if (string.IsNullOrWhiteSpace(args.ExecutionId))
            {
                throw new ArgumentException("Missing args.ExecutionId!");
            }
            _executionId = args.ExecutionId;

            if (args.User == null)
            {
                throw new ArgumentException("Missing args.User!");
            }
            _userIdentifier = args.User;

            var arg = args.Args.FirstOrDefault(x => x.Name == ConfigurationIdArgName);
            // Both a missing argument and a non-numeric value fail. For example, "42" gives 42,
            // while "abc" throws.
            if (arg == null || !long.TryParse(arg.Value, out var id))
            {
                throw new ArgumentException("Missing or invalid argument: ConfigurationId.");
            }
            _configurationId = id;

            // Written only after every argument has passed, so invalid runs have no header.
            WriteLogHeader(args,
                _executionId,
                TaskName,
                L("RiskAssessmentAsyncBackgroundJob.FriendlyName"),
                L("RiskAssessmentAsyncBackgroundJob.Description")
                );
        }
                
        /// <summary>
        /// Writes one customer assessment on the caller's open transaction; it neither opens nor
        /// commits anything itself. It inserts the RM.RiskAssessment row and reads back its new id.
        /// Then it inserts one concept row per concept, links the previous assessment forward, and
        /// optionally copies the result onto People.Customer.
        /// </summary>
        private void RegisterCustomerRiskEvaluation(SqlServerApi dbapi, MatrixConfiguration matrix, RiskAssessment assessment)
        {
            TaskLogger($"RegisterCustomerRiskEvaluation - START", LogSeverity.Info);
            try
            {
                // Taken once, so the assessment and all its concepts share the same CreationTime.
                var now = Clock.Now.Truncate();
                //Register the RiskAssessment
                InsertStatement statement;
                statement = new InsertStatement(new DatabaseObject("RM", nameof(RiskAssessment)));
                // The autonumeric column makes the database generate the id that
                // ExecuteNonQueryAndGetId returns below.
                statement.Columns.Add(new AutonumericColumn());
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.TenantId), DataType.Number, assessment.TenantId));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.PersonId), DataType.Number, assessment.PersonId));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.CustomerId), DataType.Number, assessment.CustomerId));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.MatrixId), DataType.Number, assessment.MatrixId));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.RiskLevel1), DataType.Decimal, assessment.RiskLevel1));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.RiskLevel2), DataType.Decimal, assessment.RiskLevel2));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.RiskLevel3), DataType.Decimal, assessment.RiskLevel3));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.RiskLevel4), DataType.Decimal, assessment.RiskLevel4));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.BatchExecutionId), DataType.String, assessment.BatchExecutionId));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.PonderacionTotal), DataType.Currency, assessment.PonderacionTotal));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.Igr), DataType.Decimal, assessment.Igr));
                // Without a previous assessment, the PrevAssessmentId column is left out of the
                // insert.
                if (assessment.PrevAssessment != null)
                {
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessment.PrevAssessmentId), DataType.Number, assessment.PrevAssessment.Id));
                }
                statement.Columns.Add(new SetColumn("CreationTime", DataType.Date, now));
                // Every row is stamped with the user who requested the job.
                statement.Columns.Add(new SetColumn("CreatorUserId", DataType.Number, _userIdentifier.UserId));

                long assessmentId;
                using (var icmd = dbapi.InsertCmdBuilder.BuildCommand(statement))
                {
                    TaskLogger(icmd, "Inserting risk assessment...", LogSeverity.Debug);
                    // The new id must be known before the concepts are inserted, since each
                    // concept references it through AssessmentId.
                    assessmentId = dbapi.ExecuteNonQueryAndGetId<long>(icmd);
                }

                //Register the detail concepts
                foreach (var concept in assessment.Concepts)
                {
                    statement = new InsertStatement(new DatabaseObject("RM", nameof(RiskAssessmentConcept)));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.AssessmentId), DataType.Number, assessmentId));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.TenantId), DataType.Number, concept.TenantId));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.Index), DataType.Decimal, concept.Index));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.Igr), DataType.Decimal, concept.Igr));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.Ponderacion), DataType.Currency, concept.Ponderacion));
                    // The boolean is written to the Bit column as 1 or 0.
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.ResultIsDefault), DataType.Bit, concept.ResultIsDefault ? 1 : 0));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.EvaluatedValue), DataType.String, concept.EvaluatedValue));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.Name), DataType.String, concept.Name));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.Weight), DataType.Decimal, concept.Weight));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.DataSetColumnName), DataType.String, concept.DataSetColumnName));
                    statement.Columns.Add(new SetColumn("CreationTime", DataType.Date, now));
                    statement.Columns.Add(new SetColumn("CreatorUserId", DataType.Number, _userIdentifier.UserId));

                    using (var icmd = dbapi.InsertCmdBuilder.BuildCommand(statement))
                    {
                        TaskLogger(icmd, $"Inserting risk assessment concept {concept.Index}", LogSeverity.Debug);
                        dbapi.ExecuteNonQuery(icmd);
                    }
                }

                UpdateStatement ustatement;

                //Update the previous record
                if (assessment.PrevAssessment != null)
                {
                    // Setting NextAssessmentId on the previous row leaves the new row as the only
                    // one in the chain with NextAssessmentId null, which is the row
                    // GetLastAssessmentTime reads.
                    ustatement = new UpdateStatement(new DatabaseObject("RM", nameof(RiskAssessment)));
                    ustatement.Columns.Add(new SetColumn(nameof(RiskAssessment.NextAssessmentId), DataType.Number, assessmentId));
                    ustatement.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn(IdColumnName), ComparisonOperator.Equal, assessment.PrevAssessment.Id)));

                    using (var ucmd = dbapi.UpdateCmdBuilder.BuildCommand(ustatement))
                    {
                        TaskLogger(ucmd, $"Updating previous assessment next assessment reference", LogSeverity.Debug);
                        dbapi.ExecuteNonQuery(ucmd);
                    }
                }

                //Update customer on its separate configured table.
                if (matrix.SetEntityIGR)
                {
                    // Only when the matrix has SetEntityIGR: the customer row keyed by CustomerId
                    // receives the new assessment id, Igr and PonderacionTotal.
                    ustatement = new UpdateStatement(new DatabaseObject("People", "Customer"));
                    ustatement.Columns.Add(new SetColumn("RiskAssessmentId", DataType.Number, assessmentId));
                    ustatement.Columns.Add(new SetColumn("RiskAssessmentIgr", DataType.Decimal, assessment.Igr));
                    ustatement.Columns.Add(new SetColumn("RiskAssessmentPonderacionTotal", DataType.Currency, assessment.PonderacionTotal));
                    ustatement.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn(IdColumnName), ComparisonOperator.Equal, assessment.CustomerId)));

                    using (var ucmd = dbapi.UpdateCmdBuilder.BuildCommand(ustatement))
                    {
                        TaskLogger(ucmd, $"Setting customer IGR", LogSeverity.Debug);
                        dbapi.ExecuteNonQuery(ucmd);
                    }
                }
            }
            finally
            {
                TaskLogger($"RegisterCustomerRiskEvaluation - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Marks the history row as Error and appends the reason, keeping any text already stored.
        /// A null record means history was never initialized, so nothing is written.
        /// </summary>
        private async Task RegisterProcessFailureAsync(RiskAssessmentBatchHistory record, string failureReason)
        {
            if (record == null)
                return;

            TaskLogger($"RegisterProcessFailureAsync - START", LogSeverity.Info);
            try
            {
                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    {
                        using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                        {
                            // The row is reloaded by Id in a tracked query because the record
                            // passed in is an untracked copy.
                            var record2 = await cntx.RiskAssessmentBatchHistory.FirstOrDefaultAsync(x => x.Id == record.Id)
                                ?? throw new PeltafenComplianceException($"RiskAssessmentBatchHistory: {record.Id} not found!", GetType().FullName + ".RegisterProcessFailureAsync");

                            // AppendLine adds a line break after the reason. For example, a null
                            // FailureReason plus "-> msg" becomes "-> msg" followed by a newline.
                            var s = new StringBuilder(record2.FailureReason ?? string.Empty);
                            s.AppendLine(failureReason);
                                
                            record2.ProcessState = ProcessState.Error;
                            record2.FailureReason = s.ToString();

                            cntx.RiskAssessmentBatchHistory.Update(record2);

                            // The tracked change is saved when the unit of work completes.
                            await uow.CompleteAsync();
                        }
                    }
                }
            }
            finally
            {
                TaskLogger($"RegisterProcessFailureAsync - END", LogSeverity.Info);
            }
        }
        
        /// <summary>
        /// Marks the history row as Completed and stores the end time and both counters. The counts
        /// passed in already include the values loaded at start, so they replace the stored totals.
        /// FailureReason is reset to the argument, which is null by default.
        /// </summary>
        private async Task RegisterProcessSuccessAsync(RiskAssessmentBatchHistory record, int total, int evaluated, string failureReason = null)
        {
            if (record == null)
                return;

            TaskLogger($"RegisterProcessSuccessAsync - START", LogSeverity.Info);
            try
            {
                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    {
                        using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                        {
                            // Reloaded with tracking for the same reason as in the failure path; a
                            // missing row raises PeltafenComplianceException.
                            var record2 = await cntx.RiskAssessmentBatchHistory.FirstOrDefaultAsync(x => x.Id == record.Id)
                                ?? throw new PeltafenComplianceException($"RiskAssessmentBatchHistory: {record.Id} not found!", GetType().FullName + ".RegisterProcessSuccessAsync");

                            record2.ProcessState = ProcessState.Completed;
                            record2.EndedAtUtc = Clock.Now.Truncate();
                            record2.Total = total; 
                            record2.Evaluated = evaluated;
                            record2.FailureReason = failureReason;

                            cntx.RiskAssessmentBatchHistory.Update(record2);

                            await uow.CompleteAsync();
                        }
                    }
                }
            }
            finally
            {
                TaskLogger($"RegisterProcessSuccessAsync - END", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Matches the customer path step for step, with two differences. The assessment row
        /// carries SupplierId instead of CustomerId, and the optional entity update targets
        /// People.Supplier. Like the customer path, it relies on the caller's open transaction for
        /// atomicity.
        /// </summary>
        private void RegisterSupplierRiskEvaluation(SqlServerApi dbapi, MatrixConfiguration matrix, RiskAssessment assessment)
        {
            TaskLogger($"RegisterSupplierRiskEvaluation - START", LogSeverity.Info);
            try
            {
                var now = Clock.Now.Truncate();
                //Register the RiskAssessment
                InsertStatement statement;
                statement = new InsertStatement(new DatabaseObject("RM", nameof(RiskAssessment)));
                statement.Columns.Add(new AutonumericColumn());
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.TenantId), DataType.Number, assessment.TenantId));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.PersonId), DataType.Number, assessment.PersonId));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.SupplierId), DataType.Number, assessment.SupplierId));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.MatrixId), DataType.Number, assessment.MatrixId));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.RiskLevel1), DataType.Decimal, assessment.RiskLevel1));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.RiskLevel2), DataType.Decimal, assessment.RiskLevel2));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.RiskLevel3), DataType.Decimal, assessment.RiskLevel3));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.RiskLevel4), DataType.Decimal, assessment.RiskLevel4));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.BatchExecutionId), DataType.String, assessment.BatchExecutionId));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.PonderacionTotal), DataType.Currency, assessment.PonderacionTotal));
                statement.Columns.Add(new SetColumn(nameof(RiskAssessment.Igr), DataType.Decimal, assessment.Igr));
                if (assessment.PrevAssessment != null)
                {
                    // Without a previous assessment, the PrevAssessmentId column is left out of
                    // the insert.
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessment.PrevAssessmentId), DataType.Number, assessment.PrevAssessment.Id));
                }
                statement.Columns.Add(new SetColumn("CreationTime", DataType.Date, now));
                statement.Columns.Add(new SetColumn("CreatorUserId", DataType.Number, _userIdentifier.UserId));

                long assessmentId;
                using (var icmd = dbapi.InsertCmdBuilder.BuildCommand(statement))
                {
                    TaskLogger(icmd, "Inserting risk assessment...", LogSeverity.Debug);
                    // The generated id links each concept row and the previous assessment to this
                    // new row.
                    assessmentId = dbapi.ExecuteNonQueryAndGetId<long>(icmd);
                }

                //Register the detail concepts
                foreach (var concept in assessment.Concepts)
                {
                    statement = new InsertStatement(new DatabaseObject("RM", nameof(RiskAssessmentConcept)));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.AssessmentId), DataType.Number, assessmentId));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.TenantId), DataType.Number, concept.TenantId));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.Index), DataType.Decimal, concept.Index));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.Igr), DataType.Decimal, concept.Igr));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.Ponderacion), DataType.Currency, concept.Ponderacion));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.ResultIsDefault), DataType.Bit, concept.ResultIsDefault ? 1 : 0));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.EvaluatedValue), DataType.String, concept.EvaluatedValue));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.Name), DataType.String, concept.Name));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.Weight), DataType.Decimal, concept.Weight));
                    statement.Columns.Add(new SetColumn(nameof(RiskAssessmentConcept.DataSetColumnName), DataType.String, concept.DataSetColumnName));
                    statement.Columns.Add(new SetColumn("CreationTime", DataType.Date, now));
                    statement.Columns.Add(new SetColumn("CreatorUserId", DataType.Number, _userIdentifier.UserId));

                    using (var icmd = dbapi.InsertCmdBuilder.BuildCommand(statement))
                    {
                        TaskLogger(icmd, $"Inserting risk assessment concept {concept.Index}", LogSeverity.Debug);
                        dbapi.ExecuteNonQuery(icmd);
                    }
                }

                UpdateStatement ustatement;

                //Update the previous record
                if (assessment.PrevAssessment != null)
                {
                    // Moves the chain forward so that this supplier assessment becomes the one
                    // GetLastAssessmentTime finds next time.
                    ustatement = new UpdateStatement(new DatabaseObject("RM", nameof(RiskAssessment)));
                    ustatement.Columns.Add(new SetColumn(nameof(RiskAssessment.NextAssessmentId), DataType.Number, assessmentId));
                    ustatement.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn(IdColumnName), ComparisonOperator.Equal, assessment.PrevAssessment.Id)));

                    using (var ucmd = dbapi.UpdateCmdBuilder.BuildCommand(ustatement))
                    {
                        TaskLogger(ucmd, $"Updating previous assessment next assessment reference", LogSeverity.Debug);
                        dbapi.ExecuteNonQuery(ucmd);
                    }
                }

                //Update supplier on its separate configured table.
                if (matrix.SetEntityIGR)
                {
                    // Only when the matrix has SetEntityIGR: the supplier row keyed by SupplierId
                    // receives the new assessment id, Igr and PonderacionTotal.
                    ustatement = new UpdateStatement(new DatabaseObject("People", "Supplier"));
                    ustatement.Columns.Add(new SetColumn("RiskAssessmentId", DataType.Number, assessmentId));
                    ustatement.Columns.Add(new SetColumn("RiskAssessmentIgr", DataType.Decimal, assessment.Igr));
                    ustatement.Columns.Add(new SetColumn("RiskAssessmentPonderacionTotal", DataType.Currency, assessment.PonderacionTotal));
                    ustatement.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn(IdColumnName), ComparisonOperator.Equal, assessment.SupplierId)));

                    using (var ucmd = dbapi.UpdateCmdBuilder.BuildCommand(ustatement))
                    {
                        TaskLogger(ucmd, $"Setting supplier IGR", LogSeverity.Debug);
                        dbapi.ExecuteNonQuery(ucmd);
                    }
                }
            }
            finally
            {
                TaskLogger($"RegisterSupplierRiskEvaluation - END", LogSeverity.Info);
            }
        }
    }
}

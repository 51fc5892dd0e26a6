using System;
using System.Linq;
using System.Transactions;
using Abp.Dependency;
using Abp.EntityFrameworkCore.Uow;
using Microsoft.EntityFrameworkCore;
using Abp.MultiTenancy;
using Abp.Notifications;
using Hangfire;
using Hangfire.States;
using Hangfire.Storage.Monitoring;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.LdiModule.Batch
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class BatchEvaluationJobLauncher : AgentJobLauncherBase, ITransientDependency
    {
        public BatchEvaluationJobLauncher() : base()
        {
            LocalizationSourceName = "Ldi";
        }

        /// <summary>
        /// Intento de relanzamiento
        /// </summary>
        /// <param name="tenantId">Tenant.</param>
        /// <param name="userId">Usuario.</param>
        /// <param name="batchControlConfigId">Identificador del control a ejecutar.</param>
        public void LaunchBatchControlProcessIfNotRunning(int tenantId, long userId, long batchControlConfigId)
        {
            LaunchBatchControlProcessIfNotRunning(tenantId, userId, null, batchControlConfigId);
        }

        /// <summary>
        /// Starts a batch evaluation for one control unless its latest record is still Scheduled or
        /// Running and its Hangfire job has neither succeeded, been deleted nor failed.
        /// recurringJobId may be null; when present, a validation failure removes that recurring
        /// job so it stops retrying.
        /// </summary>
        public void LaunchBatchControlProcessIfNotRunning(int tenantId, long userId, string recurringJobId, long batchControlConfigId)
        {
            // All three ids must be positive; anything else throws before a unit of work is
            // opened.
            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(tenantId));
            }
            if (userId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(userId));
            }
            if (batchControlConfigId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(batchControlConfigId));
            }

            var now = Abp.Timing.Clock.Now.Truncate();
            string _className = typeof(BatchEvaluationAsyncBackgroundJob).Name;

            // RequiresNew keeps this bookkeeping out of any caller transaction, so the execution
            // and record are saved even if the caller rolls back.
            using (var uow = UnitOfWorkManager.Begin(TransactionScopeOption.RequiresNew))
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            using (var db = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
            using (db.AbpSession.Use(tenantId, userId))
            {
                // Se inicia un nueva proceso y se ejecuta el primer paso en el background job
                // Se agrega el job al final de la queue y se procesa
                try
                {
                    var configuration = db.BatchControlConfigs.AsNoTracking().FirstOrDefault(x => x.Id == batchControlConfigId);
                    // A config from another tenant is treated as not found, so one tenant cannot
                    // run another's control.
                    if (configuration == null || configuration.TenantId != tenantId)
                    {
                        throw new ValidationException(L("Ldi.BatchControlConfig.NotFound") + $" Id: {batchControlConfigId}.");
                    }

                    // The execution is created before the running check, so a rejected launch
                    // still leaves an execution, which is then closed with Warning.
                    var executionId = StatusService.CreateExecution(tenantId, userId, "LdiBatchEvaluation", String.Format(L("Ldi.BatchEvaluationTask.TaskStatusFriendlyName"), configuration.Name), true);

                    Logger.Info($"{_className} - LaunchBatchControlProcessIfNotRunning - Starting - Tenant = {tenantId} - ExecutionId = {executionId}");

                    // Se busca la última enttrada del proceso y se verifica el estado.
                    // Sólo se puede iniciar cuando el estado está finalizado o errado.
                    var latestControlRecord = db.BatchControlRecords
                        .AsNoTracking()
                        .Where(x => x.ControlId == configuration.Id)
                        .OrderByDescending(x => x.Id)
                        .Take(1)
                        .FirstOrDefault();
                    // With no earlier record the control has never run, and the launch proceeds.
                    if (latestControlRecord != null)
                    {
                        // Only Scheduled or Running records can block; any other state lets a new
                        // run start.
                        if (latestControlRecord.State == ProcessState.Running || latestControlRecord.State == ProcessState.Scheduled)
                        {
                            var jobId = StatusService.GetJobId(tenantId, latestControlRecord.ExecutionId);
                            // A record whose execution has no Hangfire job id does not block,
                            // since there is no job to inspect.
                            if (jobId.IsPresent())
                            {
                                JobDetailsDto jobInfo = JobStorage.Current.GetMonitoringApi().JobDetails(jobId);
                                // If Hangfire no longer has the job or its history, the stale
                                // Scheduled or Running state is ignored and a new run starts.
                                if (jobInfo != null && jobInfo.History != null)
                                {
                                    // Don't start if there is one job in recent history waiting or running
                                    if (!jobInfo.History.Any(x => x.StateName == SucceededState.StateName))
                                    {
                                        if (!jobInfo.History.Any(x => x.StateName == DeletedState.StateName))
                                        {
                                            if (!jobInfo.History.Any(x => x.StateName == FailedState.StateName))
                                            {
                                                Logger.Info($"{_className} - LaunchBatchControlProcessIfNotRunning - Tenant = {tenantId} - ExecutionId = {executionId} - Process {configuration.Name} not launched because it's running!");

                                                var msg = string.Format(L("Ldi.BatchEvaluationTask.Notif.NotStartedAlreadyRunning"), configuration.Name);

                                                StatusService.SetExecutionEnd(tenantId, executionId, TaskState.Warning, null);

                                                // The wait blocks until the notification is sent, so
                                                // the user is told before the method returns.
                                                SendNotificationAsync("Notification.BackgroundJob", new Abp.UserIdentifier(tenantId, userId), msg, NotificationSeverity.Error).Wait();

                                                return;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The record starts as Scheduled with zero counts, and it is saved before
                    // enqueueing, so a second launch sees it as the latest record.
                    db.BatchControlRecords.Add(new BatchControlRecord()
                    {
                        ExecutionId = executionId,
                        ControlId = configuration.Id,
                        TenantId = configuration.TenantId,
                        SerializedSearchConfiguration = null,
                        State = ProcessState.Scheduled,
                        CreatedBy = userId,
                        CreatedOnUtc = now,
                        StartedOnUtc = null,
                        EnddedAtUtc = null,
                        FechaNovedad = null,
                        TotalPeople = 0,
                        TotalEvaluatedPeople = 0,
                        TotalSkippedPeople = 0,
                        FailureReason = null
                    });
                    db.SaveChanges();

                    var jobArgs = new JobArgs()
                    {
                        ExecutionId = executionId,
                        TenantId = tenantId,
                        User = new Abp.UserIdentifier(tenantId, userId),
                        Args = new JobArgCollection
                        {
                            new JobArg { Name = "BatchControlConfig", Value = Convert.ToString(batchControlConfigId) }
                        }
                    };

                    // The job only gets the config id as text; it has to reload the configuration
                    // itself.
                    EnqueueJobAsync<BatchEvaluationAsyncBackgroundJob, JobArgs>(jobArgs).Wait();
                }
                catch (ValidationException valex)
                {
                    Logger.Error($"{_className} - LaunchBatchControlProcessIfNotRunning - Tenant = {tenantId} - ValidationException", valex);

                    // Only launches from a recurring schedule are unscheduled; a direct launch
                    // just notifies the user.
                    if (recurringJobId.IsPresent())
                    {
                        // Se ELIMINA del scheduler
                        Logger.Error($"{_className} - LaunchBatchControlProcessIfNotRunning - Tenant = {tenantId} - Removing recurring job");

                        new RecurringJobManager().RemoveIfExists(recurringJobId);
                    }

                    SendNotificationAsync("Notification.BackgroundJob", new Abp.UserIdentifier(tenantId, userId), valex.Message, NotificationSeverity.Error).Wait();
                }
                finally
                {
                    // The unit of work completes in finally, so records saved before a validation
                    // error are kept. Other exceptions still propagate after completion.
                    uow.Complete();
                    Logger.Info($"{_className} - LaunchBatchControlProcessIfNotRunning - End");
                }
            }
        }
    }
}

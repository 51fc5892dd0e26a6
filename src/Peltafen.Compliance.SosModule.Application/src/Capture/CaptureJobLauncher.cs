/*
 * Schedules, unschedules and runs recurring Hangfire capture jobs for one tenant's capture
 * configuration. ScheduleJob builds a recurring job id from the tenant and configuration and reads
 * the configuration's stored schedule. It then registers a cron entry that calls
 * LaunchCaptureBackgroundJob, or removes the entry when there is no active schedule. When the
 * entry fires, the launcher opens a new unit of work bound to the tenant and user, reloads the
 * configuration and creates an execution record. It then enqueues CaptureAsyncBackgroundJob with
 * the directories and flags it needs. A ValidationException during launch removes the recurring
 * entry and notifies the user instead of propagating.
 */
using System;
using System.Linq;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.EntityFrameworkCore.Uow;
using Abp.MultiTenancy;
using Abp.Notifications;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Capture
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class CaptureJobLauncher : AgentJobLauncherBase, ITransientDependency
    {
        #region Constructors

        public CaptureJobLauncher()
        {
            // L() lookups in this class, such as the config-not-found and friendly-name keys,
            // resolve against this localization source.
            LocalizationSourceName = "Sos";
        }

        #endregion

        #region Public & Private Methods

        private static string ComputeRecurrentJobId(int tenantId, SosCaptureConfiguration config)
        {
            // ScheduleJob, UnscheduleJob and the launch path all use this id, so they address the
            // same Hangfire entry. For example, configuration 7 of tenant 3 gives
            // "Sos.CaptureBackgroundJob:7@3".
            return $"Sos.CaptureBackgroundJob:{config.Id}@{tenantId}";
        }

        private SosCaptureConfiguration GetConfiguration(ComplianceDbContext dbcntx, int tenantId, long id)
        {
            // The tenant is filtered as well as the id, so a configuration that belongs to another
            // tenant is treated as not found.
            var entity = dbcntx.SosCaptureConfiguration.AsNoTracking()
                .FirstOrDefault(x => x.TenantId == tenantId && x.Id == id);

            if (entity == null)
            {
                // Throwing ValidationException here makes the launch path remove the recurring
                // entry. A configuration that has been deleted therefore stops being fired.
                throw new ValidationException(L("CaptureBackgroundJob.Val.ConfigNotFound") +
                                              $" Id: {id}.");
            }

            return entity;
        }

        public void LaunchCaptureBackgroundJob(int tenantId, long userId, SosCaptureConfiguration config,
            bool skipCaptureProcess = false)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);
            if (config == null) throw new ArgumentNullException(nameof(config));
            LaunchCaptureBackgroundJob(tenantId, userId, ComputeRecurrentJobId(tenantId, config), config.Id,
                skipCaptureProcess);
        }

        public void LaunchCaptureBackgroundJob(int tenantId, long userId, string recurringJobId,
            long operacionCaptureConfigId)
        {
            // ScheduleJob registers this overload in the cron entry, so scheduled runs never skip
            // the capture process.
            LaunchCaptureBackgroundJob(tenantId, userId, recurringJobId, operacionCaptureConfigId, false);
        }

        public void LaunchCaptureBackgroundJob(int tenantId, long userId, string recurringJobId,
            long operacionCaptureConfigId, bool skipCaptureProcess)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);
            // These argument checks run before the try block, so their exceptions propagate and do
            // not remove the recurring entry.
            if (operacionCaptureConfigId <= 0)
                throw new ArgumentOutOfRangeException(nameof(operacionCaptureConfigId));
            if (string.IsNullOrWhiteSpace(recurringJobId))
                throw new ArgumentException("Argument recurringJobId is null or empty.");
            var source = nameof(CaptureJobLauncher);
            // RequiresNew gives each launch its own transaction. The tenant filter and the session
            // tenant and user must be set before the configuration is read.
            using (var unitOfWork = UnitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            using (var dbcntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
            using (dbcntx.AbpSession.Use(tenantId, userId))
            {
                try
                {
                    var captureConfig =
                        GetConfiguration(dbcntx, tenantId, operacionCaptureConfigId);
                    // The source and backup folders are resolved here and passed to the job as
                    // arguments, so the job uses the folders from enqueue time.
                    GetImportServiceDirectories(tenantId, out string sourceFileFolder, out string backupFolder);
                    var executionId = StatusService.CreateExecution(tenantId, userId, "Sos.CaptureBackgroundJob",
                        string.Format(L("CaptureBackgroundJob.TaskStatusFriendlyName"), captureConfig.Name), true);
                    Logger.Info($"{source} - LaunchCaptureBackgroundJob - START - TenantId = {tenantId} - ExecutionId = {executionId}");
                    var user = new Abp.UserIdentifier(tenantId, userId);
                    var jobArgs = new JobArgs
                    {
                        User = user,
                        TenantId = tenantId,
                        ExecutionId = executionId,
                        Args = new JobArgCollection
                        {
                            new JobArg { Name = "RecurringJobId", Value = recurringJobId },
                            new JobArg { Name = "ConfigurationId", Value = Convert.ToString(captureConfig.Id) },
                            new JobArg { Name = "SourceDirectory", Value = sourceFileFolder },
                            new JobArg { Name = "BackupDirectory", Value = backupFolder },
                            new JobArg { Name = "SkipImportProcess", Value = skipCaptureProcess ? "True" : "False" }
                        }
                    };
                    // Wait blocks until the enqueue finishes, so the unit of work is still open
                    // while it runs.
                    EnqueueJobAsync<CaptureAsyncBackgroundJob, JobArgs>(jobArgs).Wait();
                }
                catch (ValidationException ex)
                {
                    Logger.Error($"{source} - LaunchCaptureBackgroundJob - TenantId = {tenantId} - ValidationException",
                        ex);
                    Logger.Error($"{source} - LaunchCaptureBackgroundJob - TenantId = {tenantId} - Removing recurring job");
                    // Only ValidationException is handled here; any other exception still passes
                    // through the finally block and propagates to Hangfire.
                    new RecurringJobManager().RemoveIfExists(recurringJobId);
                    SendNotificationAsync("Notification.BackgroundJob",
                        new Abp.UserIdentifier(tenantId, userId),
                        ex.Message, NotificationSeverity.Error).Wait();
                }
                finally
                {
                    // Complete runs on both the success path and the validation-failure path, so
                    // the execution record created above is committed even when enqueueing failed.
                    unitOfWork.Complete();
                    Logger.Info($"{source} - LaunchCaptureBackgroundJob - END");
                }
            }
        }

        public static void ScheduleJob(int tenantId, long userId, SosCaptureConfiguration config)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);
            if (config == null) throw new ArgumentNullException(nameof(config));
            var recurringJobId = ComputeRecurrentJobId(tenantId, config);
            var rjm = new RecurringJobManager();
            // With no stored schedule, the value stays null, and the branch below removes any
            // existing entry.
            var schedule = config.SerializedScheduleConfiguration.IsPresent()
                ? config.SerializedScheduleConfiguration.DeserializeFromJson<ScheduleBase>()
                : null;
            // A missing or inactive schedule removes the recurring entry, so saving a disabled
            // schedule also stops future runs. The tenant, user, id and configuration id are fixed
            // in the cron entry when it is scheduled.
            if (schedule != null && schedule.IsActive)
                rjm.AddOrUpdate<CaptureJobLauncher>(recurringJobId,
                    m => m.LaunchCaptureBackgroundJob(tenantId, userId, recurringJobId, config.Id),
                    schedule.ToCronExpression());
            else
                rjm.RemoveIfExists(recurringJobId);
        }

        public static void UnscheduleJob(int tenantId, SosCaptureConfiguration config)
        {
            // Only the tenant id is checked here, because removal does not need a user.
            if (tenantId <= 0) throw new ArgumentOutOfRangeException(nameof(tenantId));
            if (config == null) throw new ArgumentNullException(nameof(config));
            var recurringJobId = ComputeRecurrentJobId(tenantId, config);
            var rjm = new RecurringJobManager();
            rjm.RemoveIfExists(recurringJobId);
        }

        #endregion
    }

    /// <summary>
    /// Immutable set of an entity id, a matrix id and a flag, all fixed at construction.
    /// </summary>
    internal class RiskEvalLaunchInfo
    {
        public RiskEvalLaunchInfo(long entityId, long matrixId, bool notRegisterIfEqualsToLast)
        {
            EntityId = entityId;
            MatrixId = matrixId;
            NotRegisterIfEqualsToLast = notRegisterIfEqualsToLast;
        }

        public long EntityId { get; }

        public long MatrixId { get; }

        public bool NotRegisterIfEqualsToLast { get; }
    }
}

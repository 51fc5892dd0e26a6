/*
 * Starts risk-assessment background jobs for a tenant, either on a Hangfire recurring schedule or
 * on demand. ScheduleJob registers a recurring entry whose callback is the four-argument
 * LaunchBackgroundJob, and ScheduleJob, UnscheduleJob and the config overload all derive the same
 * entry id through ComputeRecurrentJobId. Each launch opens its own unit of work under the tenant
 * and user, creates an execution record through StatusService, and enqueues the matching async job
 * with its arguments as name/value strings. If the batch configuration cannot be loaded, the
 * recurring entry is removed and the user gets an error notification. LaunchEntityBackgroundJob
 * does the same for one entity on one matrix and has no schedule; on a caught failure it notifies
 * the user and closes the execution record.
 */
using Abp.Domain.Entities;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.MultiTenancy;
using Abp.Notifications;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.RiskMatrix
{
    [MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
    public class RiskAssessmentJobLauncher : AgentJobLauncherBase, Abp.Dependency.ITransientDependency
    {
        /// <summary>
        /// Sets the localization source so the L lookups in this class resolve their keys in the
        /// RiskMatrix source.
        /// </summary>
        public RiskAssessmentJobLauncher()
        {
            LocalizationSourceName = "RiskMatrix";
        }

        #region Helpers

        /// <summary>
        /// The id joins a fixed prefix with the config id and the tenant id. For config 42 in
        /// tenant 7 it is "RiskMatrix.RiskAssessmentJob:42@7". The scheduler, the unscheduler and
        /// the config overload of LaunchBackgroundJob all build it here, so they address the same
        /// Hangfire entry.
        /// </summary>
        private static string ComputeRecurrentJobId(int tenantId, RiskAssessmentBatchConfig config)
        {
            return $"{"RiskMatrix.RiskAssessmentJob"}:{config.Id}@{tenantId}";
        }

        /// <summary>
        /// The query reads without change tracking and filters on both id and tenant, so a config
        /// that belongs to another tenant counts as not found. That case throws a
        /// ValidationException with "id@tenant" in the message, which LaunchBackgroundJob catches
        /// in order to drop the recurring entry.
        /// </summary>
        private RiskAssessmentBatchConfig GetConfiguration(ComplianceDbContext dbcntx, int tenantId, long id)
        {
            RiskAssessmentBatchConfig config = dbcntx.RiskAssessmentBatchConfig.AsNoTracking().FirstOrDefault(x => x.Id == id && x.TenantId == tenantId);

            if (null == config)
            {
                throw new ValidationException(string.Format(L("RiskAssessmentAsyncBackgroundJob.Val.ConfigurationNotFound"), $"{id}@{tenantId}"));
            }

            return config;
        }

        #endregion

        /// <summary>
        /// This overload derives the recurring id from the config and passes on only config.Id, so
        /// the configuration is reloaded from the database inside the launch.
        /// </summary>
        public void LaunchBackgroundJob(int tenantId, long userId, RiskAssessmentBatchConfig config)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);

            if (null == config)
            {
                throw new ArgumentNullException(nameof(config));
            }

            this.LaunchBackgroundJob(tenantId, userId, ComputeRecurrentJobId(tenantId, config), config.Id);
        }

        /// <summary>
        /// Hangfire invokes this overload through the expression stored by ScheduleJob, using the
        /// tenant, user, id and config id captured when the job was scheduled. Arguments are
        /// checked before any database work starts. The RequiresNew unit of work commits
        /// independently of any ambient transaction.
        /// </summary>
        public void LaunchBackgroundJob(int tenantId, long userId, string recurringJobId, long configurationId)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);

            if (string.IsNullOrWhiteSpace(recurringJobId))
            {
                throw new ArgumentException("recurringJobId cannot be null or empty.", nameof(recurringJobId));
            }

            if (configurationId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(configurationId), "configurationId cannot be less than or equal to zero.");
            }

            //                  METHOD PREAMBLE

            string myQualifiedTypeName = this.GetType().Name;

            // Create a new tx

            using var uow = UnitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew);

            // Set common args

            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            using (var dbcntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
            using (dbcntx.AbpSession.Use(tenantId, userId))
            {
                // Only ValidationException is handled here. Any other exception propagates to the
                // caller, after the finally block has run.
                try
                {
                    RiskAssessmentBatchConfig config;

                    // Load the risk assessment batch

                    config = GetConfiguration(dbcntx, tenantId, configurationId);

                    // Create the execution entity record

                    string executionId = StatusService.CreateExecution(tenantId, userId, "RiskMatrix.RiskAssessmentJob", string.Format(L("EntityRiskAssessmentAsyncBackgroundJob.TaskStatusFriendlyName"), config.Name), true);
                    // This log line is written only once the execution record exists, so its
                    // ExecutionId is the one carried in the job arguments.
                    Logger.Info($"{myQualifiedTypeName} - LaunchBackgroundJob - START - TenantId = {tenantId} - ExecutionId = {executionId}");

                    // Create launch arguments

                    var userIdentifier = new Abp.UserIdentifier(tenantId, userId);
                    // The job receives the config id as a string together with the ExecutionId
                    // that links it to its status record. The enqueue blocks with
                    // GetAwaiter().GetResult(), which rethrows the original exception instead of
                    // an AggregateException, so a ValidationException can still reach the catch
                    // below.
                    var args = new JobArgs()
                    {
                        User = userIdentifier,
                        TenantId = tenantId,
                        ExecutionId = executionId,
                        Args = new()
                        {
                            new JobArg{ Name = "ConfigurationId", Value = Convert.ToString(config.Id) },
                        }
                    };

                    // Enqueue the job

                    EnqueueJobAsync<RiskAssessmentAsyncBackgroundJob, JobArgs>(args).GetAwaiter().GetResult();
                }
                catch (ValidationException ex)
                {
                    // ... and then dequeue the recurrent job

                    Logger.Error($"{myQualifiedTypeName} - LaunchBackgroundJob - TenantId = {tenantId} - ValidationException", ex);
                    // The recurring entry is removed so that a configuration that cannot be loaded
                    // does not fail again on every cron tick. The id comes from the caller, which
                    // is why this overload requires it.
                    Logger.Error($"{myQualifiedTypeName} - LaunchBackgroundJob - TenantId = {tenantId} - Removing recurring job");

                    new RecurringJobManager().RemoveIfExists(recurringJobId);

                    // Notify user

                    SendNotificationAsync("Notification.BackgroundJob", new Abp.UserIdentifier(tenantId, userId), ex.Message, NotificationSeverity.Error).Wait();
                }
                finally
                {
                    // Completing the unit of work in finally commits it both on success and after
                    // a caught ValidationException.
                    uow.Complete();

                    // Log to tracing

                    Logger.Info(myQualifiedTypeName + " - LaunchBackgroundJob - END");
                }
            }
        }

        /// <summary>
        /// No configuration is loaded and no recurring entry exists for this launch. The two flags
        /// travel to the job as the strings "True" or "False".
        /// </summary>
        public void LaunchEntityBackgroundJob(int tenantId, long userId, long matrixId, long entityId, bool notRegisterIfEqualsToLast = false, bool emitSuccessNotification = false)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);

            if (matrixId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(matrixId), "matrixId cannot be less than or equal to zero.");
            }

            if (entityId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(entityId), "entityId cannot be less than or equal to zero.");
            }

            //                  METHOD PREAMBLE

            string myQualifiedTypeName = this.GetType().Name;

            // Create a new tx

            using var uow = UnitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew);

            // Set common args

            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            using (var dbcntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
            using (dbcntx.AbpSession.Use(tenantId, userId))
            {
                try
                {
                    // Create the execution entity record

                    string executionId = StatusService.CreateExecution(tenantId, userId, "RiskMatrix.EntityRiskAssessmentJob", L("EntityRiskAssessmentAsyncBackgroundJob.FriendlyName"), false);
                    Logger.Info($"{myQualifiedTypeName} - LaunchEntityBackgroundJob - START - TenantId = {tenantId} - ExecutionId = {executionId}");

                    // The nested try keeps executionId in scope, so both catch blocks can close
                    // the execution record. A failure inside CreateExecution itself is not caught
                    // here.
                    try
                    {
                        // Create launch arguments

                        var userIdentifier = new Abp.UserIdentifier(tenantId, userId);
                        var args = new JobArgs()
                        {
                            User = userIdentifier,
                            TenantId = tenantId,
                            ExecutionId = executionId,
                            Args = new()
                            {
                                new JobArg{ Name = "MatrixId", Value = Convert.ToString(matrixId) },
                                new JobArg{ Name = "EntityId", Value = Convert.ToString(entityId) },
                                new JobArg{ Name = "NotRegisterIfEqualsToLast", Value = notRegisterIfEqualsToLast ? "True" : "False" },
                                new JobArg{ Name = "EmitSuccessNotification", Value = emitSuccessNotification ? "True" : "False" },
                            }
                        };

                        // Enqueue the job

                        EnqueueJobAsync<EntityRiskAssessmentAsyncBackgroundJob, JobArgs>(args).GetAwaiter().GetResult();
                    }
                    catch (ValidationException ex)
                    {
                        // A validation failure is logged as an error and sent to the user with
                        // Error severity. The execution is then marked Completed with the
                        // exception message.
                        Logger.Error($"{myQualifiedTypeName} - LaunchEntityBackgroundJob - TenantId = {tenantId} - ExecutionId = {executionId} - ValidationException", ex);

                        // Notify user

                        SendNotificationAsync("Notification.BackgroundJob", new Abp.UserIdentifier(tenantId, userId), ex.Message, NotificationSeverity.Error).Wait();
                        StatusService.SetExecutionEndAsync(tenantId, executionId, Agent.TaskState.Completed, ex.Message).Wait();
                    }
                    catch (PeltafenComplianceException ex)
                    {
                        // A domain exception gets the same handling but is logged and notified at
                        // Warn severity.
                        Logger.Warn($"{myQualifiedTypeName} - LaunchEntityBackgroundJob - TenantId = {tenantId} - ExecutionId = {executionId} - PeltafenComplianceException", ex);

                        // Notify user

                        SendNotificationAsync("Notification.BackgroundJob", new Abp.UserIdentifier(tenantId, userId), ex.Message, NotificationSeverity.Warn).Wait();
                        StatusService.SetExecutionEndAsync(tenantId, executionId, Agent.TaskState.Completed, ex.Message).Wait();
                    }
                }
                finally
                {
                    // The unit of work is completed here whether the enqueue succeeded or one of
                    // the catches handled a failure.
                    uow.Complete();

                    // Log to tracing

                    Logger.Info(myQualifiedTypeName + " - LaunchBackgroundJob - END");
                }
            }
        }

        /// <summary>
        /// The method is static, so callers can schedule without an instance. A missing schedule
        /// falls back to a new ScheduleBase. The stored expression captures tenantId, userId and
        /// config.Id at call time, so the job has to be scheduled again to pick up changed values.
        /// </summary>
        public static void ScheduleJob(int tenantId, long userId, RiskAssessmentBatchConfig config)
        {
            #region Validate arguments

            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);

            if (null == config) throw new ArgumentNullException(nameof(config));

            #endregion

            string recurringJobId = ComputeRecurrentJobId(tenantId, config);

            // Deserialize the schedule

            var schedule = config.SerializedScheduleConfiguration.DeserializeFromJson<ScheduleBase>(new ScheduleBase());

            // Schedule this job

            var manager = new RecurringJobManager();

            // An inactive schedule removes any existing entry, so switching a schedule off cancels
            // it. An active one is added, or replaced under the same id.
            if (schedule.IsActive)
            {
                manager.AddOrUpdate<RiskAssessmentJobLauncher>(recurringJobId, l => l.LaunchBackgroundJob(tenantId, userId, recurringJobId, config.Id), schedule.ToCronExpression());
            }
            else
            {
                manager.RemoveIfExists(recurringJobId);
            }
        }

        /// <summary>
        /// Only the tenant and the config are needed here, because the entry id does not depend on
        /// the user.
        /// </summary>
        public static void UnscheduleJob(int tenantId, RiskAssessmentBatchConfig config)
        {
            #region Validate arguments

            ThrowHelper.EnsureTenantId(tenantId);

            if (null == config) throw new ArgumentNullException(nameof(config));

            #endregion

            string recurringJobId = ComputeRecurrentJobId(tenantId, config);

            // Unschedule

            var manager = new RecurringJobManager();

            // RemoveIfExists does nothing if no entry with this id exists.
            manager.RemoveIfExists(recurringJobId);
        }
    }
}

/*
 * Schedules, unschedules and runs recurring alert generation for one tenant's schedule
 * configuration through Hangfire. ScheduleJob reads the configuration's stored schedule and either
 * registers a recurring job whose cron trigger calls LaunchBackgroundJob, or removes that job.
 * UnscheduleJob removes it. Both derive the job id from configuration id and tenant id, so each
 * configuration has one recurring entry. On each trigger, LaunchBackgroundJob records an
 * execution, reloads the configuration, and either cancels with a notification or enqueues the
 * background job.
 */
using System;
using System.Linq;
using System.Transactions;
using Abp;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.MultiTenancy;
using Abp.Notifications;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Alerts;

[MultiTenancySide(MultiTenancySides.Tenant)]
public class AlertGenerationJobLauncher : AgentJobLauncherBase, ITransientDependency
{
    private readonly IDbContextProvider<ComplianceDbContext> _dbContextProvider;

    public AlertGenerationJobLauncher(IDbContextProvider<ComplianceDbContext> dbContextProvider)
    {
        // Sets the source that the L(...) message lookups below resolve against.
        LocalizationSourceName = "Sos";
        _dbContextProvider = dbContextProvider;
    }

    /// <summary>
    /// Example: config.Id 42 and tenant 7 give "Sos.AlertGenerationBackgroundJob:42@7". Scheduling,
    /// unscheduling and the removal in LaunchBackgroundJob all depend on this matching format.
    /// </summary>
    private static string ComputeRecurrentJobId(int tenantId, SosAlertScheduleConfiguration config)
    {
        string recurringJobId = $"{"Sos.AlertGenerationBackgroundJob"}:{config.Id}@{tenantId}";
        return recurringJobId;
    }

    /// <summary>
    /// Filters on tenant as well as id, so another tenant's row is not found. A missing row throws
    /// ValidationException, which LaunchBackgroundJob treats as a reason to drop the recurring job.
    /// </summary>
    private SosAlertScheduleConfiguration GetConfiguration(ComplianceDbContext dbcntx, int tenantId, long id)
    {
        var config = dbcntx.SosAlertScheduleConfiguration
            .AsNoTracking()
            .FirstOrDefault(x => x.Id == id && x.TenantId == tenantId);
        if (config == null)
        {
            throw new ValidationException($"{L("SosAlertScheduleConfiguration.Msg.NotFound")} Id: {id}@{tenantId}");
        }
        return config;
    }

    /// <summary>
    /// Only config.Id is taken from the passed object. The launch below reloads the configuration
    /// from the database.
    /// </summary>
    public void LaunchBackgroundJob(int tenantId, long userId, SosAlertScheduleConfiguration config)
    {
        ThrowHelper.EnsureTenantId(tenantId);
        ThrowHelper.EnsureUserId(userId);
        if (config == null)
        {
            throw new ArgumentNullException(nameof(config));
        }
        string recurringJobId = ComputeRecurrentJobId(tenantId, config);
        LaunchBackgroundJob(tenantId, userId, recurringJobId, config.Id);
    }

    /// <summary>
    /// Target of the recurring job's cron trigger. Argument checks throw before any execution
    /// record exists.
    /// </summary>
    public void LaunchBackgroundJob(int tenantId, long userId, string recurringJobId, long configurationId)
    {
        ThrowHelper.EnsureTenantId(tenantId);
        ThrowHelper.EnsureUserId(userId);
        if (string.IsNullOrWhiteSpace(recurringJobId))
        {
            throw new ArgumentException($"{nameof(recurringJobId)} cannot be null or empty.", nameof(recurringJobId));
        }
        if (configurationId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(configurationId), $"{nameof(configurationId)} cannot be less than or equal to zero.");
        }
        string callerName = typeof(AlertGenerationJobLauncher).Name;
        // The execution is created before the try. The two caught exception types end it as
        // Cancelled. Other exceptions propagate after the END log without closing it.
        string executionId = StatusService.CreateExecutionAsync(tenantId, userId, "Sos.AlertGenerationBackgroundJob", L("AlertGenerationBackgroundJob.FriendlyName"), false).GetAwaiter().GetResult();
        Logger.Info($"{callerName} - LaunchBackgroundJob - START - TenantId = {tenantId} - ExecutionId = {executionId}");
        try
        {
            JobArgs jobArgs;
            // RequiresNew gives the read its own transaction. The tenant is set on both the unit
            // of work and the session, so tenant filtering applies to the query.
            using (var uow = UnitOfWorkManager.Begin(TransactionScopeOption.RequiresNew))
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            using (var dbcntx = _dbContextProvider.GetDbContext())
            using (dbcntx.AbpSession.Use(tenantId, userId))
            {
                try
                {
                    var config = GetConfiguration(dbcntx, tenantId, configurationId);
                    // A run already in progress cancels this launch with an Info notification. The
                    // recurring schedule is left in place.
                    if (config.IsRunning)
                    {
                        Logger.Info($"{callerName} - LaunchBackgroundJob - TenantId = {tenantId} - ExecutionId = {executionId} - Skipping, already running.");
                        string message = string.Format(L("AlertGenerationBackgroundJob.Msg.CancelledAlreadyRunning"), config.Name);
                        SendNotificationAsync("Notification.BackgroundJob", new UserIdentifier(tenantId, userId), message, NotificationSeverity.Info).Wait();
                        StatusService.SetExecutionEndAsync(tenantId, executionId, TaskState.Cancelled, message).Wait();
                        return;
                    }
                    jobArgs = new JobArgs
                    {
                        User = new UserIdentifier(tenantId, userId),
                        TenantId = tenantId,
                        ExecutionId = executionId,
                        Args = new JobArgCollection
                        {
                            new JobArg { Name = "RecurringJobId", Value = recurringJobId },
                            new JobArg { Name = "ConfigurationId", Value = Convert.ToString(config.Id) },
                        },
                    };
                }
                finally
                {
                    // Runs even after the early return or a throw from GetConfiguration. Past this
                    // block, jobArgs is always assigned, because every other path returns or
                    // throws.
                    uow.Complete();
                }
                // Only ids are passed, so the job works from the configuration as stored when it
                // runs.
                EnqueueJobAsync<AlertGenerationAsyncBackgroundJob, JobArgs>(jobArgs).Wait();
            }
            return;
        }
        catch (ValidationException ex)
        {
            Logger.Error($"{callerName} - LaunchBackgroundJob - TenantId = {tenantId} - ExecutionId = {executionId} - ValidationException", ex);
            Logger.Error($"{callerName} - LaunchBackgroundJob - TenantId = {tenantId} - ExecutionId = {executionId} - Removing recurring job");
            // A configuration that cannot be found gets its recurring job removed, so it stops
            // firing. The user receives an Error notification.
            new RecurringJobManager().RemoveIfExists(recurringJobId);
            SendNotificationAsync("Notification.BackgroundJob", new UserIdentifier(tenantId, userId), ex.Message, NotificationSeverity.Error).Wait();
            StatusService.SetExecutionEndAsync(tenantId, executionId, TaskState.Cancelled, ex.Message).Wait();
        }
        catch (PeltafenComplianceException ex)
        {
            // Domain failures notify with Warn severity and keep the schedule.
            Logger.Warn($"{callerName} - LaunchBackgroundJob - TenantId = {tenantId} - ExecutionId = {executionId} - PeltafenComplianceException", ex);
            Logger.Warn($"{callerName} - LaunchBackgroundJob - TenantId = {tenantId} - ExecutionId = {executionId} - Sending notification");
            SendNotificationAsync("Notification.BackgroundJob", new UserIdentifier(tenantId, userId), ex.Message, NotificationSeverity.Warn).Wait();
            StatusService.SetExecutionEndAsync(tenantId, executionId, TaskState.Cancelled, ex.Message).Wait();
        }
        finally
        {
            Logger.Info($"{callerName} - LaunchBackgroundJob - END");
        }
    }

    /// <summary>
    /// The stored JSON is deserialized into a ScheduleBase. Calling AddOrUpdate again with the same
    /// id replaces the previous cron expression, and an inactive schedule removes the entry.
    /// </summary>
    public static void ScheduleJob(int tenantId, long userId, SosAlertScheduleConfiguration config)
    {
        ThrowHelper.EnsureTenantId(tenantId);
        ThrowHelper.EnsureUserId(userId);
        if (config == null)
        {
            throw new ArgumentNullException(nameof(config));
        }
        string recurringJobId = ComputeRecurrentJobId(tenantId, config);
        var schedule = config.SerializedScheduleConfiguration.DeserializeFromJson(new ScheduleBase());
        var recMngr = new RecurringJobManager();
        if (schedule.IsActive)
        {
            recMngr.AddOrUpdate<AlertGenerationJobLauncher>(
                recurringJobId: recurringJobId,
                methodCall: l => l.LaunchBackgroundJob(tenantId, userId, recurringJobId, config.Id),
                cronExpression: schedule.ToCronExpression());
        }
        else
        {
            recMngr.RemoveIfExists(recurringJobId);
        }
    }

    /// <summary>
    /// No userId is needed, because the job id depends only on tenant and configuration.
    /// RemoveIfExists makes repeated calls harmless.
    /// </summary>
    public static void UnscheduleJob(int tenantId, SosAlertScheduleConfiguration config)
    {
        ThrowHelper.EnsureTenantId(tenantId);
        if (config == null)
        {
            throw new ArgumentNullException(nameof(config));
        }
        string recurringJobId = ComputeRecurrentJobId(tenantId, config);
        new RecurringJobManager().RemoveIfExists(recurringJobId);
    }
}

/*
 * Checks per tenant whether any enabled, approved, non-deleted alert configuration carries an
 * active serialized audit setting, and if so enqueues the audit background job.
 * LaunchBackgroundJob first resolves a user id, from the argument or from a tenant setting, and
 * returns quietly when none is positive. It then runs the private check in its own unit of work
 * and creates an execution record, whose id goes into the job arguments. If enqueuing throws the
 * compliance exception, the user gets a warning notification and the execution is closed as
 * failed. Every async call is blocked on synchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Abp;
using Abp.Collections.Extensions;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.MultiTenancy;
using Castle.Core;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Alerts;

[MultiTenancySide(MultiTenancySides.Tenant)]
public class AuditoriaIncumplimientoJobLauncher : AgentJobLauncherBase, ITransientDependency
{
    public AuditoriaIncumplimientoJobLauncher()
    {
        LocalizationSourceName = "Sos";
    }

    /// <summary>
    /// Prefix for every log message of this launcher.
    /// </summary>
    private static string TaskName => typeof(AuditoriaIncumplimientoJobLauncher).Name;

    private bool IsThereAnyAuditoriaIncumplimientoToProcess(int tenantId, long? alertConfigurationId)
    {
        Logger.Info($"{TaskName} - IsThereAnyAuditoriaIncumplimientoToProcess - TenantId: {tenantId}, AlertConfigurationId: {alertConfigurationId}");

        // RequiresNew gives the check its own transaction, separate from any unit of work the
        // caller has open, and the tenant filter is set to tenantId for its duration.
        using (IUnitOfWorkCompleteHandle unitOfWork = UnitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
        using (UnitOfWorkManager.Current.SetTenantId(tenantId))
        {
            using ComplianceDbContext dbContext = UnitOfWorkExtensions.GetDbContext<ComplianceDbContext>(UnitOfWorkManager.Current);
            try
            {
                // The enabled, approved and not-deleted conditions run in the database; after
                // AsEnumerable the optional Id filter runs in memory, so with an id at most that
                // one configuration is examined, without one all matching ones are.
                var configuraciones = dbContext.SosAlertConfiguration
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId
                        && x.IsEnabled
                        && x.ApprovedOnUtc.HasValue
                        && !x.IsDeleted)
                    .AsEnumerable()
                    .WhereIf(alertConfigurationId.HasValue, x => x.Id == alertConfigurationId.GetValueOrDefault())
                    .ToList();

                foreach (var configuracion in configuraciones)
                {
                    // An empty SosAuditoriaIncumplimiento is supplied as the default for the
                    // deserialization call.
                    var auditoriaIncumplimiento = configuracion.SerializedAuditoriaIncumplimiento.DeserializeFromJson<SosAuditoriaIncumplimiento>(new SosAuditoriaIncumplimiento());
                    if (auditoriaIncumplimiento.IsActive)
                    {
                        Logger.Info($"{TaskName} - IsThereAnyAuditoriaIncumplimientoToProcess - Found!");
                        // Stops at the first active configuration; the finally block still
                        // completes the unit of work before the method returns.
                        return true;
                    }
                }
            }
            finally
            {
                // Reached on the early return, on falling out of the loop, and when an exception
                // leaves the try block.
                unitOfWork.Complete();
            }
        }

        Logger.Info($"{TaskName} - IsThereAnyAuditoriaIncumplimientoToProcess - Default return.");
        return false;
    }

    public void LaunchBackgroundJob(int tenantId, long? userId = null, long? alertConfigurationId = null)
    {
        ThrowHelper.EnsureTenantId(tenantId);

        Logger.Info($"{TaskName} - LaunchBackgroundJob - TenantId: {tenantId}, UserId: {userId}, AlertConfigurationId: {alertConfigurationId}");

        // A null, zero or negative user id falls back to the tenant setting, whose text is parsed
        // as a UserIdentifier and only its UserId kept.
        if (userId == null || userId <= 0)
        {
            // Default -> Value from Setting.
            var userIdSetting = SettingManager.GetSettingValueForTenant("Sos.Automation.Notification.User.Id", tenantId);
            if (userIdSetting.IsPresent())
            {
                userId = UserIdentifier.Parse(userIdSetting).UserId;
            }
        }

        Logger.Info($"{TaskName} - LaunchBackgroundJob - Computed UserId: {userId}");

        // Still no positive id: nothing is checked, no execution is created and no job is
        // enqueued.
        if (userId == null || userId <= 0)
        {
            return;
        }

        if (IsThereAnyAuditoriaIncumplimientoToProcess(tenantId, alertConfigurationId))
        {
            // The execution is created before enqueuing so that its id can travel in JobArgs and
            // can be marked failed below if enqueuing throws.
            var executionId = StatusService.CreateExecutionAsync(tenantId, userId.Value, "Sos.AuditoriaIncumplimientoBackgroundJob", L("AuditoriaIncumplimientoBackgroundJob.FriendlyName")).GetAwaiter().GetResult();
            Logger.Info($"{TaskName} - LaunchBackgroundJob - Enqueing job - TenantId = {tenantId} - ExecutionId = {executionId}");

            try
            {
                UserIdentifier user = new UserIdentifier(tenantId, userId.Value);
                JobArgs jobArgs = new JobArgs
                {
                    User = user,
                    TenantId = tenantId,
                    ExecutionId = executionId,
                    Args = new JobArgCollection
                    {
                        new JobArg
                        {
                            // Without a configuration id this sends "0" and NotifySuccess "false";
                            // with alertConfigurationId 7 it sends "7" and "true", so only
                            // targeted launches ask for a success notice.
                            Name = "ConfigurationId",
                            Value = Convert.ToString(alertConfigurationId.GetValueOrDefault())
                        },
                        new JobArg
                        {
                            Name = "NotifySuccess",
                            Value = alertConfigurationId.GetValueOrDefault() > 0 ? "true" : "false"
                        }
                    }
                };
                EnqueueJobAsync<AuditoriaIncumplimientoAsyncBackgroundJob, JobArgs>(jobArgs).GetAwaiter().GetResult();
            }
            catch (PeltafenComplianceException ex)
            {
                // Only PeltafenComplianceException is handled here; any other exception type
                // propagates to the caller.
                Logger.Warn($"{TaskName} - LaunchBackgroundJob - TenantId = {tenantId} - ExecutionId = {executionId} - PeltafenComplianceException", ex);
                SendNotificationAsync("Notification.BackgroundJob", new UserIdentifier(tenantId, userId.Value), ex.Message, Abp.Notifications.NotificationSeverity.Warn).Wait();
                StatusService.SetExecutionEndAsync(tenantId, executionId, TaskState.Failed, ex.Message).Wait();
            }
            finally
            {
                Logger.Info($"{TaskName} - LaunchBackgroundJob - END");
            }
        }
    }
}

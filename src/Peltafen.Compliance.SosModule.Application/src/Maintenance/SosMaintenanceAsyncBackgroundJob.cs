/*
 * Runs SOS maintenance as a background job for one tenant and one user. ExecuteAsync first calls
 * ProcessArguments, which checks the job arguments and sets the shared tenant, execution, user and
 * process-name fields. The later steps and every catch block read those fields. When the process
 * argument names the recompute process, every registered IAcumulatorService recomputes its
 * accumulators inside one unit of work scoped to the tenant. The outcome is then written to the
 * status service, and the user receives a notification whose severity reflects success,
 * cancellation or failure.
 */
using Abp.Application.Features;
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Notifications;
using Microsoft.EntityFrameworkCore;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Notifications.Dto;
using Peltafen.Compliance.SosModule;

namespace Peltafen.Compliance.SosModule.Maintenance
{
    /// <summary>
    /// Implements background processing for SOS maintenance processes.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosMaintenanceAsyncBackgroundJob : AgentAsyncBackgroundJobBase<JobArgs>, ITransientDependency
    {
        /// <summary>
        /// NO CAMBIAR: valor necesario para crear ID's en la tbl StatusLog.
        /// Relación única con el tipo de proceso ejecutado.
        /// </summary>
        public const string TaskName = "SosMaintenanceBackgroundJob";

        /// <summary>
        /// This is the name of the entry read from args.Args. Its value picks the process, and the
        /// launcher sets it to RecomputeRegisteredAcumulatorsProcess.
        /// </summary>
        public const string ProcessArgName = "SosMaintenanceProcess";
        public const string RecomputeRegisteredAcumulatorsProcess = "RecomputeRegisteredAcumulators";

        /// <summary>
        /// ProcessArguments fills this field. It is empty when the argument is missing, and then no
        /// process runs.
        /// </summary>
        private string _processName;

        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="SosMaintenanceAsyncBackgroundJob"/>.
        /// </summary>
        public SosMaintenanceAsyncBackgroundJob()
        {
            LocalizationSourceName = "Sos";
        }

        /// <summary>
        /// Asynchronously executes the given job.
        /// </summary>
        /// <param name="args">The job arguments.</param>
        public override async Task ExecuteAsync(JobArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            // The timer starts before argument processing, so the elapsed time logged in finally
            // covers the whole run, failed runs included.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Procesa los argumentos, determina la configuración.
                ProcessArguments(args);

                // The comparison is ordinal and case-sensitive, and any other value skips all
                // work.
                if (RecomputeRegisteredAcumulatorsProcess.Equals(this._processName))
                {
                    await RecomputeRegisteredAcumulatorsAsync();
                }
            }
            catch (OperationCanceledException)
            {
                TaskLogger($"{TaskName} cancelled as user requested", LogSeverity.Warn);
                // A cancelled run records the Cancelled state with no message and sends the user a
                // warning rather than an error.
                await StatusService.SetExecutionEndAsync(this._tenantId, this._executionId, TaskState.Cancelled, null);
                var message = $"{L("MaintenanceBackgroundJob.Job.FriendlyName")}: {LS("Globals", "Msg.BackgroundJobCancelled")}";
                await DispatchNotificationAsync(this._tenant, new WorkerNotificationData
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = message,
                    TenantId = this._tenantId,
                    UserIds = new long[] { this._userIdentifier.UserId },
                    Severity = NotificationSeverity.Warn
                });
            }
            catch (ArgumentException argEx)
            {
                // Validation failures in ProcessArguments reach this block as ArgumentException,
                // so the user gets a generic argument-failure message instead of the exception
                // text.
                TaskLogger($"{TaskName} failed with ArgumentException", argEx, LogSeverity.Error);
                // The status call is wrapped so that a failure to record the state is only logged
                // and the notification below is still dispatched.
                try
                {
                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Error, argEx.Message);
                }
                catch (Exception exInner)
                {
                    TaskLogger($"{TaskName} failed to register state", exInner, LogSeverity.Error);
                }
                string message = LS("Globals", "Msg.BackgroundJobFailedWithArgumentException");
                await DispatchNotificationAsync(this._tenant, new WorkerNotificationData
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = message,
                    TenantId = this._tenantId,
                    UserIds = new long[] { this._userIdentifier.UserId },
                    Severity = NotificationSeverity.Error
                });
            }
            catch (Exception ex)
            {
                // Any other exception is reported to the user with Fatal severity, after an
                // attempt to record the Error state with the exception message.
                TaskLogger($"{TaskName} failed", ex, LogSeverity.Error);
                try
                {
                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Error, ex.Message);
                }
                catch (Exception exInner)
                {
                    TaskLogger($"{TaskName} failed to register state", exInner, LogSeverity.Error);
                }
                await DispatchNotificationAsync(this._tenant, new WorkerNotificationData
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = L("MaintenanceBackgroundJob.Msg.Failed"),
                    TenantId = this._tenantId,
                    UserIds = new long[] { this._userIdentifier.UserId },
                    Severity = NotificationSeverity.Fatal
                });
            }
            finally
            {
                sw.Stop();
                // The parts are not zero-padded. For example, 1 minute, 5 seconds and 30 ms prints
                // as "0.0:1:5.30".
                TaskLogger($"Process completed: {sw.Elapsed.Days}.{sw.Elapsed.Hours}:{sw.Elapsed.Minutes}:{sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds}");
            }
        }

        /// <summary>
        /// Validates arguments and prepares this instance for execution.
        /// </summary>
        /// <param name="args"></param>
        /// <exception cref="ArgumentException"></exception>
        private void ProcessArguments(JobArgs args)
        {
            /* Verificaciones sobre los parámetros. */

            // Tenant:
            if (args.TenantId <= 0)
            {
                // The fields are set in the order they are checked, so a missing value leaves
                // every later field unset for the catch blocks.
                throw new ArgumentException("Missing args.TenantId!");
            }
            _tenantId = args.TenantId;
            this._tenant = GetTenant(this._tenantId);

            // ExecutionId:
            if (string.IsNullOrWhiteSpace(args.ExecutionId))
            {
                throw new ArgumentException("Missing args.ExecutionId!");
            }
            this._executionId = args.ExecutionId;

            // User:
            if (args.User == null)
            {
                throw new ArgumentException("Missing args.User!");
            }
            this._userIdentifier = args.User;

            // When several entries share the process name, the first one wins.
            var argProcess = args.Args.FirstOrDefault(x => x.Name == ProcessArgName);
            _processName = argProcess?.Value ?? string.Empty;

            /* Log de comienzo de ejecución del proceso. */
            WriteLogHeader(
                args,
                _executionId,
                TaskName,
                L("MaintenanceBackgroundJob.Job.FriendlyName"),
                L("MaintenanceBackgroundJob.Job.Description"));
        }

        /// <summary>
        /// The method opens a unit of work and sets the tenant on both the unit of work and the
        /// database session. It disables the command timeout, runs every accumulator service in
        /// turn, and completes the unit of work before recording Success. Every exception is caught
        /// here, logged, recorded as Error and notified, so the catch blocks of ExecuteAsync do not
        /// run for failures raised inside.
        /// </summary>
        private async Task RecomputeRegisteredAcumulatorsAsync()
        {
            TaskLogger($"{nameof(RecomputeRegisteredAcumulatorsAsync)} - START");

            try
            {
                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    {
                        var dbcntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

                        using (dbcntx.AbpSession.Use(_tenantId, _userIdentifier.UserId))
                        {
                            // In EF Core a timeout of 0 means commands wait indefinitely, which
                            // lets long recomputations run to the end.
                            dbcntx.Database.SetCommandTimeout(0);

                            // Every registered implementation is resolved, CvaAcumulatorService
                            // among them, and all of them run for the same tenant.
                            IAcumulatorService[] services = IocManager.Instance.ResolveAll<IAcumulatorService>();

                            try
                            {
                                // The services run in sequence. The first failure stops the
                                // remaining ones and skips CompleteAsync, so the unit of work is
                                // disposed without being completed.
                                foreach (IAcumulatorService service in services)
                                {
                                    await service.RecomputeRegisteredAcumulatorsAsync(_tenantId);
                                }
                            }
                            finally
                            {
                                // Se liberan referencias.
                                for (int i = services.Length - 1; i >= 0; i--)
                                {
                                    // The release runs in finally and goes in reverse resolution
                                    // order, so the resolved services are released even when a
                                    // recompute throws.
                                    IocManager.Instance.Release(services[i]);
                                }
                            }

                            // Completion happens inside the tenant and session scopes. The Success
                            // state below is recorded only after this call returns.
                            await uow.CompleteAsync();
                        }
                    }
                }

                // Registra que El task finalizó correctamente:
                await StatusService.SetExecutionEndAsync(this._tenantId, this._executionId, TaskState.Success, null);

                await DispatchNotificationAsync(this._tenant, new WorkerNotificationData
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = L("MaintenanceBackgroundJob.RecomputeRegisteredAcumulators.Msg.Success"),
                    TenantId = this._tenantId,
                    UserIds = new long[] { this._userIdentifier.UserId },
                    Severity = NotificationSeverity.Success
                });
            }
            catch (Exception ex)
            {
                // The failure is logged with the tenant id. Unlike the status calls in
                // ExecuteAsync, this one is not wrapped, so an exception thrown here reaches the
                // outer handlers.
                TaskLogger(TaskName + $" RecomputeRegisteredAcumulators failed with Exception for tenant: {this._tenantId}", ex, LogSeverity.Error);

                // Registra en log.
                await StatusService.SetExecutionEndAsync(this._tenantId, this._executionId, TaskState.Error, ex.Message);

                await DispatchNotificationAsync(this._tenant, new WorkerNotificationData
                {
                    NotificationName = "Notification.BackgroundJob",
                    Message = L("MaintenanceBackgroundJob.RecomputeRegisteredAcumulators.Msg.Failed"),
                    TenantId = this._tenantId,
                    UserIds = new long[] { this._userIdentifier.UserId },
                    Severity = NotificationSeverity.Error
                });
            }
            finally
            {
                // The END line is logged on both paths, which pairs it with START for each run.
                TaskLogger($"{nameof(RecomputeRegisteredAcumulatorsAsync)} - END");
            }
        }
    }
}

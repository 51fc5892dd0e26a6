using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.MultiTenancy;
using System;
using System.Threading.Tasks;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.SosModule.Maintenance
{
    /// <summary>
    /// Inicializa el mantenimiento del sistema.
    /// Clase que permite lanzar el job de ejecución en background de mantenimiento de datos.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosMaintenanceJobLauncher : AgentJobLauncherBase, ITransientDependency
    {
        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="SosMaintenanceJobLauncher"/>.
        /// </summary>
        public SosMaintenanceJobLauncher()
        {
            // This source resolves the friendly name used when the execution record is created.
            LocalizationSourceName = "Sos";
        }

        /// <summary>
        /// Encola la ejecución del proceso de mantenimiento de datos para el tenant y el usuario indicados.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="userId"></param>
        public async Task EnqueueRecomputeRegisteredAcumulatorsProcessAsync(int tenantId, long userId)
        {
            // Validation happens before any execution record is created, so bad input leaves no
            // status row behind.
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);

            try
            {
                // The execution is created before the job is queued, which gives the job an
                // ExecutionId to close out. If enqueueing fails, this record is left without an
                // end state.
                string executionId = await StatusService.CreateExecutionAsync(tenantId, userId,
                SosMaintenanceAsyncBackgroundJob.TaskName, L("MaintenanceBackgroundJob.Job.FriendlyName"), false);
                Logger.Info($"{SosMaintenanceAsyncBackgroundJob.TaskName} - EnqueueRecomputeRegisteredAcumulatorsProcessAsync - Starting - TenantId = {tenantId} - ExecutionId = {executionId}");

                // Arguments:
                var jobArgs = new JobArgs
                {
                    TenantId = tenantId,
                    ExecutionId = executionId,
                    User = new Abp.UserIdentifier(tenantId, userId),
                    Args = new JobArgCollection
                    {
                        new JobArg {
                            // The name and value come from the job's constants, so the job
                            // dispatches to the recompute process.
                            Name = SosMaintenanceAsyncBackgroundJob.ProcessArgName,
                            Value = SosMaintenanceAsyncBackgroundJob.RecomputeRegisteredAcumulatorsProcess
                        }
                    }
                };
                // The job runs later on a worker. Any errors it hits are reported through status
                // and notifications, not to this caller.
                await EnqueueJobAsync<SosMaintenanceAsyncBackgroundJob, JobArgs>(jobArgs);
            }
            finally
            {
                // The end line is logged even when creating or enqueueing the job throws.
                Logger.Info($"{SosMaintenanceAsyncBackgroundJob.TaskName} - EnqueueRecomputeRegisteredAcumulatorsProcessAsync - End");
            }
        }
    }
}

/*
 * Runs once at startup and then every 24 hours, asking the launcher to check and enqueue the audit
 * job for each tenant. It reads all tenant ids with the tenant filter cleared, then calls
 * LaunchBackgroundJob with only the tenant id, so the user comes from each tenant's setting and
 * all enabled configurations are considered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.MultiTenancy;
using Abp.Threading.BackgroundWorkers;
using Abp.Threading.Timers;
using Castle.Core.Logging;

namespace Peltafen.Compliance.SosModule.Alerts;

public class AuditoriaIncumplimientoWorker<TTenant, TUser> : PeriodicBackgroundWorkerBase
    where TTenant : AbpTenant<TUser>
    where TUser : AbpUserBase 
{
    private readonly ILogger _logger;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IRepository<TTenant> _tenantRepository;
    private readonly AuditoriaIncumplimientoJobLauncher _jobLauncher;

    public AuditoriaIncumplimientoWorker(
        AbpTimer timer,
        ILogger logger,
        IUnitOfWorkManager unitOfWorkManager,
        IRepository<TTenant> tenantRepository,
        AuditoriaIncumplimientoJobLauncher jobLauncher) : base(timer)
    {
        // 24 hours is 86,400,000 ms, which fits in an int.
        Timer.Period = TimeSpan.FromHours(24).TotalMilliseconds.To<int>(); // 1 Day
        Timer.RunOnStart = true;

        _logger = logger;
        _unitOfWorkManager = unitOfWorkManager;
        _tenantRepository = tenantRepository;
        _jobLauncher = jobLauncher;
    }

    protected override void DoWork()
    {
        LaunchBackgroundJobsForAllTenants();
    }

    private void LaunchBackgroundJobsForAllTenants()
    {
        _logger.Info($"LaunchBackgroundJobsForAllTenants - START");
        using (var unitOfWork = _unitOfWorkManager.Begin())
        using (_unitOfWorkManager.Current.SetTenantId(null))
        {
            List<int> tenantIds = _tenantRepository.GetAll().Select(x => x.Id).ToList();

            // Each launch opens its own RequiresNew unit of work; an exception from one tenant
            // ends the loop and skips Complete below.
            for (int i = 0; i < tenantIds.Count; i++)
            {
                int tenantId = tenantIds[i];

                _logger.Info($"LaunchBackgroundJobsForAllTenants - Processing tenant {tenantId}.");
                // userId and alertConfigurationId are left at their null defaults.
                _jobLauncher.LaunchBackgroundJob(tenantId);
            }
            unitOfWork.Complete();
        }

        _logger.Info($"LaunchBackgroundJobsForAllTenants - END");
    }
}

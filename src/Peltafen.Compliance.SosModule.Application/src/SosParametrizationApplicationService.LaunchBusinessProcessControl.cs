/*
 * Builds the view used before launching a capture business process by loading one capture
 * configuration for the current tenant and counting its pending process-control rows. Both queries
 * filter on the tenant, so an id that belongs to another tenant is reported as not found. The
 * configuration is read without change tracking, mapped to a DTO, and returned with the count.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosParametrizationApplicationService : SosApplicationServiceBase, ISosParametrizationApplicationService
    {
        public virtual async Task<SosCaptureLaunchBusinessProcessOnlyDto> GetLaunchBusinessProcessControl(EntityDto<long> input)
        {
            // Takes the DbContext from the ambient unit of work, so this method relies on one
            // being active.
            var ctx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            var tenantId = GetCurrentTenantOrCrash();

            var configuration = await _sosCaptureConfigurationRepository.GetAll()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (configuration == null)
            {
                throw new UserFriendlyException(L("SosCaptureConfiguration.Msg.NotFound"));
            }

            // The identifier's string form is how process-control rows are linked to this
            // configuration.
            var _businessRulesIdentifier = new GenericIdentifier("Sos.CaptureBackgroundJob", configuration.Id.ToString());

            // Rows whose ExecutionId is still null count as pending; for example, three queued
            // launches that have not run give 3.
            int pendingOperationcount = ctx.SosCaptureBusinessRulesProcessControl.Where(x => x.TenantId == tenantId && x.ExecutionId == null && x.BusinessRulesIdentifier == _businessRulesIdentifier.ToString()).Count();

            var output = new SosCaptureLaunchBusinessProcessOnlyDto()
            {
                Configuration = ObjectMapper.Map <SosCaptureConfigurationDto>(configuration),
                PendingOperationCount = pendingOperationcount
            };

            return output;
        }
    }
}

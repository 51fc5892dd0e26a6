/*
 * Runs a maintenance process for one tenant from a request object. It also pages tenants for a UI
 * list from sorting and filtering input.
 */
using Abp.Application.Services.Dto;
using System.Threading.Tasks;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.MultiTenancy.Dto;

namespace Peltafen.Compliance.Maintenance
{
    public interface IMaintenanceApplicationService
    {
        Task ExecuteMaintenanceProcessForTenant(
            MaintenanceProcessExecutionRequest input);

        Task<PagedResultDto<TenantListDto>> GetTenantsForUIList(
            PagedSortedAndFilteredInputDto input);
    }
}

/*
 * Application service contract that returns organization unit DTOs, or the units tied to the
 * session's user.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.Organizations.Dto;

namespace Peltafen.Compliance.Organizations
{
    public interface IOrganizationApplicationService: IApplicationService
    {
        Task<OrganizationUnitDto[]> GetOrganizationUnits();
        
        Task<UserOUnit[]> GetSessionUserOrganizationUnits();
    }
}

/*
 * Pages and sorts the roles of the one organization unit given.
 */
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Organizations.Dto
{
    public class GetOrganizationUnitRolesInput : PagedAndSortedInputDto
    {
        public long OrganizationUnitId { get; set; }
    }
}

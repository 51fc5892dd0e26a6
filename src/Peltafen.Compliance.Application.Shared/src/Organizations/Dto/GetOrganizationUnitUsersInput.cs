/*
 * Pages and sorts one unit's users, with a position id as well.
 */
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Organizations.Dto
{
    public class GetOrganizationUnitUsersInput : PagedAndSortedInputDto
    {
        public long OrganizationUnitId { get; set; }

        public long PositionId { get; set; }
    }
}

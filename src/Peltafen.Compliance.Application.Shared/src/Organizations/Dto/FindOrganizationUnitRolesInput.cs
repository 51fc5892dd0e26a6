using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// Finds roles not yet in the organization unit, by name or display name.
    /// </summary>
    public class FindOrganizationUnitRolesInput : PagedAndFilteredInputDto
    {
        public long OrganizationUnitId { get; set; }
    }
}

using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// Finds users not yet in the organization unit, by name, surname, user name or e-mail.
    /// </summary>
    public class FindOrganizationUnitUsersInput : PagedAndFilteredInputDto
    {
        public long OrganizationUnitId { get; set; }
    }
}

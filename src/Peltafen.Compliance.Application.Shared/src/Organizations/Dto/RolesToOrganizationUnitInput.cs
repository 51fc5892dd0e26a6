/*
 * Input of AddRolesToOrganizationUnit: several role ids, all for one unit.
 */
namespace Peltafen.Compliance.Organizations.Dto
{
    public class RolesToOrganizationUnitInput
    {
        public int[] RoleIds { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}

/*
 * Input of RemoveRoleFromOrganizationUnit: one role id and one unit id.
 */
namespace Peltafen.Compliance.Organizations.Dto
{
    public class RoleToOrganizationUnitInput
    {
        public int RoleId { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}

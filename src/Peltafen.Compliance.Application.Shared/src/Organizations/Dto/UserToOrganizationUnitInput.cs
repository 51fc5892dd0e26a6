/*
 * Input of RemoveUserFromOrganizationUnit: one user id and one unit id.
 */
namespace Peltafen.Compliance.Organizations.Dto
{
    public class UserToOrganizationUnitInput
    {
        public long UserId { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}

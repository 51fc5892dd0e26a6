/*
 * Input of UpdateOrganizationUnit: a unit id and its new display name.
 */
namespace Peltafen.Compliance.Organizations.Dto
{
    public class UpdateOrganizationUnitInput
    {
        public long Id { get; set; }

        public string DisplayName { get; set; }
    }
}

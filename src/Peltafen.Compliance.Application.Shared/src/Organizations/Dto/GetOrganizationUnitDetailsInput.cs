/*
 * Input of GetOrganizationUnitDetails: the id of the unit to read.
 */
namespace Peltafen.Compliance.Organizations.Dto
{
    public class GetOrganizationUnitDetailsInput
    {
        public long OrganizationUnitId { get; set; }
    }
}

/*
 * Input of CreateOrUpdateUserPosition: a position's name, optional id and default flag.
 */
namespace Peltafen.Compliance.Organizations.Dto
{
    public class EditUserPositionInput
    {
        public long? Id { get; set; }

        public string Name { get; set; }

        public bool? UseAsDefaultInNewTenants { get; set; }
    }
}

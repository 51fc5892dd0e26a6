/*
 * Creates an identification type when Id is null, else changes it.
 */
namespace Peltafen.Compliance.People
{
    public class IdentificationTypeEditInput
    {
        public long? Id { get; set; }

        public string Name { get; set; }
    }
}

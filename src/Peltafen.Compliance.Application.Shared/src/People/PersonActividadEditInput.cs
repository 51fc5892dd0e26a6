/*
 * Links the person PersonId to activity ActividadId, as a new entry when Id is null.
 */
namespace Peltafen.Compliance.People
{
    public class PersonActividadEditInput
    {
        public long? Id { get; set; }

        public long PersonId { get; set; }

        public long ActividadId { get; set; }

        public bool Principal { get; set; }
    }
}

using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// A person's activity to edit (null for a new one) with the activities to choose from.
    /// </summary>
    public class PersonActividadEditDto
    {
        public PersonActividadEditInput Item { get; set; }

        public DescriptiveDto[] Actividades { get; set; }
    }
}

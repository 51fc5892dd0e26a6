using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// An activity of a person (an entry of the People.Actividad table); one of them is its
    /// main (principal) activity.
    /// </summary>
    public class PersonActividadDto : EntityDto<long>
    {
        public long PersonId { get; set; }

        public long ActividadId { get; set; }

        public DescriptiveDto Actividad { get; set; }

        public bool Principal { get; set; }
    }
}

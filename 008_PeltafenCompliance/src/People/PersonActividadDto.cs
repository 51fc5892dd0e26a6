using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// An activity of a person (an entry of the People.Actividad table).
    /// </summary>
    public class PersonActividadDto : EntityDto<long>
    {
    }
}

/*
 * Holds Identificador, Nombre and Relacion strings, the same members as CheckOneRelFamiliaresDto.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneRelSociedadesDto : EntityDto<long>
    {
        public string Identificador { get; set; }
        public string Nombre { get; set; }
        public string Relacion { get; set; }
    }
}

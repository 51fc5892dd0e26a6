/*
 * Holds Identificador, Nombre and Relacion strings, the same members as CheckOneRelConocidosDto.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneRelFamiliaresDto : EntityDto<long>
    {
        public string Identificador { get; set; }
        public string Nombre { get; set; }
        public string Relacion { get; set; }
    }
}

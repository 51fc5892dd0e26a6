/*
 * Holds three strings, Identificador, Nombre and Relacion, plus the inherited long Id.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneRelConocidosDto : EntityDto<long>
    {
        public string Identificador { get; set; }
        public string Nombre { get; set; }
        public string Relacion { get; set; }
    }
}

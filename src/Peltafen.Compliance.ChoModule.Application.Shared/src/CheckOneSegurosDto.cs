/*
 * Holds two strings, NombreSeguro and NombreRiesgo, plus the inherited long Id.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneSegurosDto : EntityDto<long>
    {
        public string NombreSeguro { get; set; }
        public string NombreRiesgo { get; set; }
    }
}

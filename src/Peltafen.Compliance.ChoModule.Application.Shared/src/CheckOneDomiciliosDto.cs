/*
 * Holds five address strings, the same set as CheckOneDomicilioFiscalDto, plus the inherited Id;
 * none of them carries a length limit.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneDomiciliosDto : EntityDto<long>
    {
        public string Domicilio { get; set; }
        public string Provincia { get; set; }
        public string Localidad { get; set; }
        public string Pais { get; set; }
        public string CodigoPostal { get; set; }
    }
}

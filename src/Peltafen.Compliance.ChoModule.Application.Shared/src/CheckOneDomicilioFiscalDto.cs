/*
 * Holds the same five address strings as CheckOneDomiciliosDto in a separate type; none of them
 * carries a length limit.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneDomicilioFiscalDto : EntityDto<long>
    {
        public string Domicilio { get; set; }
        public string Provincia { get; set; }
        public string Localidad { get; set; }
        public string Pais { get; set; }
        public string CodigoPostal { get; set; }
    }
}

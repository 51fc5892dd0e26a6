using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// An address of a person; one of them is its main (principal) address.
    /// </summary>
    public class DomicilioDto : EntityDto<long>
    {
        public string Calle { get; set; }

        public string CalleNumero { get; set; }

        public string CodigoPostal { get; set; }

        public PaisDto Pais { get; set; }

        public ProvinciaDto Provincia { get; set; }

        public string Localidad { get; set; }

        public bool Principal { get; set; }

        public DomicilioType Tipo { get; set; }
    }
}

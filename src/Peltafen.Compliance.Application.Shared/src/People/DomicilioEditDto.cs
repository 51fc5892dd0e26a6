using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// An address to edit (null for a new one) with the countries, and the provinces of its
    /// country.
    /// </summary>
    public class DomicilioEditDto
    {
        public DomicilioDto Domicilio { get; set; }

        public PaisDto[] Paises { get; set; }

        public ProvinciaDto[] Provincias { get; set; }
    }
}

/*
 * Carries an address to create or change for the person PersonId: street data, PaisId and
 * ProvinciaId by id, its kind and main flag, and its risk level, TripleFrontera, NIF and
 * NIFReference values.
 */
namespace Peltafen.Compliance.People
{
    public class DomicilioEditInput
    {
        /// <summary>
        /// Null for a new address, otherwise the address to change.
        /// </summary>
        public long? Id { get; set; }

        public long PersonId { get; set; }

        public string Calle { get; set; }

        public string CalleNumero { get; set; }

        public string Piso { get; set; }

        public string Departamento { get; set; }

        public string CodigoPostal { get; set; }

        public long? PaisId { get; set; }

        public long? ProvinciaId { get; set; }

        public string Localidad { get; set; }

        public string Telefono { get; set; }

        public bool Principal { get; set; }

        public DomicilioType Tipo { get; set; }

        public int RiskLevel { get; set; }

        public bool TripleFrontera { get; set; }

        public string NIF { get; set; }

        public string NIFReference { get; set; }
    }
}

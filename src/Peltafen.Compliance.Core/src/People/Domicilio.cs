/*
 * Address entity of a person: street, number, floor, unit, postal code, optional country and
 * province references, phone, tax numbers and risk data, with a Principal flag and a
 * DomicilioType.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People
{
    [Table("Domicilio", Schema = "People")]
    public class Domicilio : FullAuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long PersonId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Calle { get; set; }

        /// <summary>
        /// Text limited to 10 characters, not a number, so a value such as "1234B" fits.
        /// </summary>
        [Required]
        [MaxLength(10)]
        public string CalleNumero { get; set; }

        [MaxLength(10)]
        public string Piso { get; set; }

        [MaxLength(10)]
        public string Departamento { get; set; }

        [Required]
        [MaxLength(10)]
        public string CodigoPostal { get; set; }

        /// <summary>
        /// PaisId and ProvinciaId are optional references, while Localidad is free text with no
        /// catalog behind it.
        /// </summary>
        public long? PaisId { get; set; }

        public long? ProvinciaId { get; set; }

        [MaxLength(100)]
        public string Localidad { get; set; }

        [MaxLength(50)]
        public string Telefono { get; set; }

        public bool Principal { get; set; }

        /// <summary>
        /// Tipo is declared on an nvarchar(32) column holding the DomicilioType value.
        /// </summary>
        [Column(TypeName = "nvarchar(32)")]
        public DomicilioType Tipo { get; set; }

        /// <summary>
        /// Non-nullable int, so a new address starts at 0 unless it is set.
        /// </summary>
        public int RiskLevel { get; set; }

        /// <summary>
        /// TripleFrontera is a plain bool kept beside RiskLevel. Nothing here derives one from the
        /// other.
        /// </summary>
        public bool TripleFrontera { get; set; }

        [MaxLength(100)]
        public string NIF { get; set; }

        [MaxLength(100)]
        public string NIFReference { get; set; }

        public Person Person { get; set; }

        public Pais Pais { get; set; }

        public Provincia Provincia { get; set; }
    }
}

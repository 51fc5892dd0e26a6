using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.SosModule.Universal
{
    /// <summary>
    /// Links a person to an account with a relation type and an optional signer type; one row per
    /// account and person within a tenant.
    /// </summary>
    [Table("CuentaPerson", Schema = "Sos")]
    public class SosCuentaPerson : FullAuditedEntity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CuentaId { get; set; }

        [Required]
        public long PersonId { get; set; }

        [Required]
        public long TipoRelacionId { get; set; }

        public long? TipoFirmanteId { get; set; }

        public DateTime? FechaAltaRelacion { get; set; }

        public SosCuenta Cuenta { get; set; }

        public Person Person { get; set; }

        public Descriptive TipoRelacion { get; set; }

        public Descriptive TipoFirmante { get; set; }
    }
}

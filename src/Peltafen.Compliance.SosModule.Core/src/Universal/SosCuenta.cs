using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Universal
{
    /// <summary>
    /// A customer account; NumeroCuenta, TipoCuentaId and EmpresaId identify it within a tenant.
    /// </summary>
    [Table("Cuenta", Schema = "Sos")]
    public class SosCuenta : FullAuditedEntity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(30)]
        public string NumeroCuenta { get; set; }

        [Required]
        public long TipoCuentaId { get; set; }

        [Required]
        public int EmpresaId { get; set; }

        [MaxLength(50)]
        public string Nombre { get; set; }

        public DateTime? FechaApertura { get; set; }

        public decimal? LimiteDescubierto { get; set; }

        public decimal? PerfilTransaccional { get; set; }

        public decimal? PerfilDocumental { get; set; }

        /// <summary>
        /// Date of the last operation captured on the account; set by the capture, not by edits.
        /// </summary>
        public DateTime? LastActivity { get; set; }

        public Descriptive TipoCuenta { get; set; }

        public Empresa Empresa { get; set; }
    }
}

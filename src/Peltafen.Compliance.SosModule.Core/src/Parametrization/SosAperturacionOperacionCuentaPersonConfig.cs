/*
 * Maps a named, per-tenant set of serialized filters to table
 * AperturacionOperacionCuentaPersonConfig in schema Sos with full ABP auditing, optionally tied to
 * one Empresa.
 */
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    [Table("AperturacionOperacionCuentaPersonConfig", Schema = "Sos"), Microsoft.EntityFrameworkCore.Index(nameof(Name), nameof(TenantId), IsUnique = true, Name = SosAperturacionOperacionCuentaPersonConfig.Indexes.Uk)]
    public class SosAperturacionOperacionCuentaPersonConfig : FullAuditedEntity<long>
    {
        public static class Indexes
        {
            public const string Uk = "UK_SosAperturacionOperacionCuentaPersonConfig";
        }

        [Required, MaxLength(50)]
        public string Name { get; set; }

        /// <summary>
        /// Nullable, so the Empresa link is optional and stays empty when this is null.
        /// </summary>
        public int? EmpresaId { get; set; }

        public string SerializedTipoRelacionFilter { get; set; }

        /// <summary>
        /// Capped at 50 characters, unlike the unbounded SerializedTipoRelacionFilter above.
        /// </summary>
        [MaxLength(50)]
        public string SerializedTipoFirmanteFilter { get; set; }

        [Required]
        public int TenantId { get; set; }

        #region FK

        public Empresa Empresa { get; set; }

        #endregion
    }
}

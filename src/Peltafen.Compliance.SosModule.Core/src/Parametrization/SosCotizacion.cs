/*
 * Maps a Cotizacion row to table Cotizacion in schema Sos: a Coeficiente and FechaCotizacion for
 * one SosMoneda and TipoCotizacion per tenant, with creation auditing and ABP soft delete.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Peltafen.Compliance.Commons;
namespace Peltafen.Compliance.SosModule.Parametrization
{
    /// <summary>
    /// A tenant can hold one row per MonedaId and TipoCotizacionId, so a second insert for the same
    /// pair fails on this index.
    /// </summary>
    [Table("Cotizacion", Schema = "Sos"), Microsoft.EntityFrameworkCore.Index(nameof(MonedaId), nameof(TipoCotizacionId), nameof(TenantId), IsUnique = true, Name = SosCotizacion.Indexes.Uk)]
    public class SosCotizacion : CreationAuditedEntity<long>, ISoftDelete
    {
        public static class Indexes
        {
            public const string Uk = "UK_SosCotizacion";
        }

        [Required]
        public long MonedaId { get; set; }

        [Required]
        public long TipoCotizacionId { get; set; }

        [Required]
        public DateTime FechaCotizacion { get; set; }

        [Required]
        public double Coeficiente { get; set; }

        [Required]
        public int TenantId { get; set; }

        /// <summary>
        /// Through ISoftDelete, ABP turns deletes into IsDeleted = true and filters such rows out
        /// of queries by default.
        /// </summary>
        [Required]
        public bool IsDeleted { get; set; }

        #region FK

        public SosMoneda Moneda { get; set; }

        public Descriptive TipoCotizacion { get; set; }

        #endregion FK
    }
}

/*
 * Maps a per-tenant currency to table Moneda in schema Sos, with a name, an optional symbol and a
 * required Country, plus creation auditing and ABP soft delete.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Peltafen.Compliance.Parameterization.Geo;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    /// <summary>
    /// Name is unique within a tenant; the constraint is named UK_Moneda through Indexes.Uk.
    /// </summary>
    [Table("Moneda", Schema = "Sos"), Microsoft.EntityFrameworkCore.Index(nameof(Name), nameof(TenantId), IsUnique = true, Name = SosMoneda.Indexes.Uk)]
    public class SosMoneda : CreationAuditedEntity<long>, ISoftDelete
    {
        public static class Indexes
        {
            public const string Uk = "UK_Moneda";
        }

        [Required, MaxLength(50)]
        public string Name { get; set; }

        [MaxLength(10)]
        public string Symbol { get; set; }

        /// <summary>
        /// Non-nullable, so by convention the Country link is required.
        /// </summary>
        [Required]
        public long CountryId { get; set; }

        [Required]
        public int TenantId { get; set; }

        [Required]
        public bool IsDeleted { get; set; }

        #region FK

        public Country Country { get; set; }

        #endregion FK
    }
}

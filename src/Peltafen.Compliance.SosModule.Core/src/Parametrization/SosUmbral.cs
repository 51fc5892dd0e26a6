/*
 * Maps a named decimal Value per tenant to table Umbral in schema Sos, with full ABP auditing and
 * soft delete.
 */
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    /// <summary>
    /// Within one tenant, each Name appears once.
    /// </summary>
    [Table("Umbral", Schema = "Sos"), Microsoft.EntityFrameworkCore.Index(nameof(Name), nameof(TenantId), IsUnique = true, Name = SosUmbral.Indexes.Uk)]
    public class SosUmbral : FullAuditedEntity<long>
    {
        public static class Indexes
        {
            public const string Uk = "UK_SosUmbral";
        }

        [Required, MaxLength(50)]
        public string Name { get; set; }

        /// <summary>
        /// Stored as decimal, so values keep exact base-10 digits.
        /// </summary>
        [Required]
        public decimal Value { get; set; }

        [Required]
        public int TenantId { get; set; }
    }
}

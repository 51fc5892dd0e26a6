/*
 * Maps a named, per-tenant capture setup to table CaptureConfiguration in schema Sos with full ABP
 * auditing, tying one SosBusinesses value to serialized import, alert, risk-matrix and schedule
 * settings.
 */
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    [Table("CaptureConfiguration", Schema = "Sos"), Microsoft.EntityFrameworkCore.Index(nameof(Name), nameof(TenantId), IsUnique = true, Name = SosCaptureConfiguration.Indexes.Uk)]
    public class SosCaptureConfiguration : FullAuditedEntity<long>
    {
        public static class Indexes
        {
            public const string Uk = "UK_SosCaptureConfiguration";
        }

        [Required, MaxLength(50)]
        public string Name { get; set; }

        [Required]
        public int TenantId { get; set; }

        /// <summary>
        /// EF Core stores the enum by member name in a 32-character column.
        /// </summary>
        [Required, Column(TypeName = "nvarchar(32)")]
        public SosBusinesses Business { get; set; }

        /// <summary>
        /// Only the import text is required; the other three may be null.
        /// </summary>
        [Required]
        public string SerializedImportConfigurations { get; set; }

        public String SerializedAlertConfigurations { get; set; }

        public String SerializedRiskMatrixConfiguration { get; set; }

        public String SerializedScheduleConfiguration { get; set; }
    }
}

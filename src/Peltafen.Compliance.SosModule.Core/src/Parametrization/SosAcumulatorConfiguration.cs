using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    /// <summary>
    /// Accumulator settings: the business whose operations it totals, the periods it keeps and how
    /// many of each, and the operation types and columns (as JSON) it groups by. Names are unique
    /// per tenant.
    /// </summary>
    [Table("AcumulatorConfiguration", Schema = "Sos")]
    public class SosAcumulatorConfiguration : FullAuditedEntity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required, MaxLength(50)]
        public string Name { get; set; }

        /// <summary>
        /// Stored as the member name, as the alert generation reads it back with Enum.Parse.
        /// </summary>
        [Required, Column(TypeName = "nvarchar(32)")]
        public SosBusinesses Business { get; set; }

        public bool Diario { get; set; }

        public bool Mensual { get; set; }

        public bool Bimestral { get; set; }

        public bool Trimestral { get; set; }

        public bool Cuatrimestral { get; set; }

        public bool Semestral { get; set; }

        public bool Anual { get; set; }

        public short MantenerDiario { get; set; }

        public short MantenerMensual { get; set; }

        public short MantenerBimestral { get; set; }

        public short MantenerTrimestral { get; set; }

        public short MantenerCuatrimestral { get; set; }

        public short MantenerSemestral { get; set; }

        public short MantenerAnual { get; set; }

        [Required]
        public int RiskLevel { get; set; }

        public bool SkipPersonId { get; set; }

        public string SerializedOpTypes { get; set; }

        public string SerializedColumns { get; set; }

        public string Documentation { get; set; }

        /// <summary>
        /// Set when the accumulator first runs; from then on its business, periods, operation types
        /// and columns can no longer be changed.
        /// </summary>
        public DateTime? StartedOnUtc { get; set; }
    }
}

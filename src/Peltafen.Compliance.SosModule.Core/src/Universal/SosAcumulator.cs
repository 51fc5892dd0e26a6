using Abp.Domain.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Universal
{
    /// <summary>
    /// Totals of one accumulator for one period; the string Id joins the configured column values,
    /// the person id and the period parts with ':'.
    /// </summary>
    [Table("Acumulator", Schema = "Sos")]
    public class SosAcumulator : Entity<string>
    {
        [Required]
        public int TenantId { get; set; }

        /// <summary>
        /// Id of the SosAcumulatorConfiguration this row belongs to.
        /// </summary>
        [Required]
        public long AcumulatorId { get; set; }

        public long? PersonId { get; set; }

        [Required]
        [MaxLength(1)]
        public string PeriodKind { get; set; }

        [Required]
        public DateTime StartOfPeriod { get; set; }

        [Required]
        public DateTime EndOfPeriod { get; set; }

        [Required]
        public long Count { get; set; }

        [Required]
        public decimal Total { get; set; }

        [Required]
        public decimal Average { get; set; }

        [Required]
        public decimal AnualAverage { get; set; }

        [Required]
        public decimal Maximum { get; set; }

        [Required]
        public decimal Minimum { get; set; }

        public SosAcumulatorConfiguration AcumulatorConfiguration { get; set; }
    }
}

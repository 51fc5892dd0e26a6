/*
 * One ChqRechazados row of a check, in Cho.CheckOneChqRechazados, joined to its parent through
 * CheckOneId and the CheckOne navigation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneChqRechazados", Schema = "Cho")]
    public class CheckOneChqRechazados : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        /// <summary>
        /// MaxLength caps both Ley25326 columns at five characters.
        /// </summary>
        [MaxLength(5)]
        public string Ley25326Art38Inc3 { get; set; }

        [MaxLength(5)]
        public string Ley25326Art16Inc6 { get; set; }

        [MaxLength(50)]
        public string PagoMulta { get; set; }

        public decimal? Monto { get; set; }

        /// <summary>
        /// Unlike the other value fields, Causal is a non-nullable int: every row stores one, and
        /// the value is 0 when it was never assigned.
        /// </summary>
        public int Causal { get; set; }

        public DateTime? FechaRechazo { get; set; }

        [MaxLength(50)]
        public string NroCheque { get; set; }

        [MaxLength(50)]
        public string PeriodoActualizacion { get; set; }

        public decimal? Precision { get; set; }

        // Navigation property
        public CheckOne CheckOne { get; set; }
    }
}

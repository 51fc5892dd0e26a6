/*
 * Holds Ley25326Art38Inc3, Ley25326Art16Inc6, PagoMulta and NroCheque as text and nullable Monto,
 * FechaRechazo and Precision.
 */
using Abp.Application.Services.Dto;
using System;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneChqRechazadosDto : EntityDto<long>
    {
        public string Ley25326Art38Inc3 { get; set; }
        public string Ley25326Art16Inc6 { get; set; }
        public string PagoMulta { get; set; }
        public decimal? Monto { get; set; }
        /// <summary>
        /// Causal is the only non-nullable member besides Id, so it is 0 when unset; Precision's
        /// Nullable&lt;decimal&gt; is the same type as decimal?.
        /// </summary>
        public int Causal { get; set; }
        public DateTime? FechaRechazo { get; set; }
        public string NroCheque { get; set; }
        public string PeriodoActualizacion { get; set; }
        public Nullable<decimal> Precision { get; set; }
    }
}

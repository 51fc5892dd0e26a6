/*
 * Holds the figures for one period of an accumulator: its kind and bounds, count, total, average,
 * annual average, maximum and minimum. Nothing here computes or checks them.
 */
using System;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosAcumulatorSnapshotData
    {
        public string Id { get; set; }
        public string PeriodKind { get; set; }
        public DateTime StartOfPeriod { get; set; }
        public DateTime EndOfPeriod { get; set; }
        public long Count { get; set; }
        public decimal Total { get; set; }
        public decimal Average { get; set; }
        public decimal AnualAverage { get; set; }
        public decimal Maximum { get; set; }
        public decimal Minimum { get; set; }
    }
}

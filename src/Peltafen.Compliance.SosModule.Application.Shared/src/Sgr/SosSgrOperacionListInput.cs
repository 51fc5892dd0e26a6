/*
 * Filters a paged list of SGR operations the same way as the PSP list input. Normalize truncates
 * both dates to midnight, swaps a reversed range and makes To inclusive up to its last second.
 */
using System;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.SosModule.Sgr
{
    public class SosSgrOperacionListInput : PagedInputDto, IShouldNormalize
    {
        public SosSgrOperacionListInput()
        {
            OperacionTipoIds = Array.Empty<long>();
            ProductoIds = Array.Empty<long>();
        }

        public long? AlertId { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public string OperacionNro { get; set; }
        public long[] OperacionTipoIds { get; set; }
        public long[] ProductoIds { get; set; }
        public bool NotExpandedOnly { get; set; }

        public void Normalize()
        {
            From = From == null || From.Value == DateTime.MinValue ? null : From.Value.Date;
            To = To == null || To.Value == DateTime.MinValue ? null : To.Value.Date;
            // When either date is null the comparison is false, so no swap happens.
            if (From > To)
            {
                var x = From;
                From = To;
                To = x;
            }
            // AddDays(1) throws ArgumentOutOfRangeException if To falls on the last day DateTime
            // can represent.
            To = To == null || To.Value == DateTime.MinValue ? null : To.Value.Date.AddDays(1).AddSeconds(-1);
            OperacionTipoIds ??= Array.Empty<long>();
            ProductoIds ??= Array.Empty<long>();
        }
    }
}

/*
 * Filters a paged list of PSP operations by alert, date range, operation number, operation types
 * and products. Normalize turns the dates into an inclusive whole-day range and keeps both id
 * arrays non-null.
 */
using System;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.SosModule.Psp
{
    public class SosPspOperacionListInput : PagedInputDto, IShouldNormalize
    {
        public SosPspOperacionListInput()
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
            // Lifted comparison is false if either date is null, so only a complete, reversed
            // range is swapped.
            if (From > To)
            {
                var x = From;
                From = To;
                To = x;
            }
            // For example, a To on day 10 at 14:00 becomes day 10 at 23:59:59.
            To = To == null || To.Value == DateTime.MinValue ? null : To.Value.Date.AddDays(1).AddSeconds(-1);
            OperacionTipoIds ??= Array.Empty<long>();
            ProductoIds ??= Array.Empty<long>();
        }
    }
}

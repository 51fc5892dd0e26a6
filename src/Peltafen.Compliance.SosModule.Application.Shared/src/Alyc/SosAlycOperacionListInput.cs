/*
 * Paged filter input for operations; Normalize turns the optional dates into a whole-day range and
 * keeps both id arrays non-null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.SosModule.Alyc
{
    public class SosAlycOperacionListInput : PagedInputDto, IShouldNormalize
    {
        public SosAlycOperacionListInput()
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
            // A null or DateTime.MinValue date counts as unset and becomes null; any other keeps
            // only its date part.
            From = From == null || From == DateTime.MinValue ? null : (DateTime?)From.Value.Date;
            To = To == null || To == DateTime.MinValue ? null : (DateTime?)To.Value.Date;

            // With one date null the lifted comparison is false, so only two set dates in reverse
            // order are swapped.
            if (From > To)
            {
                var tmp = To;
                To = From;
                From = tmp;
            }

            // Example: a To at 08:15 ends as 23:59:59 of that day, covering it whole.
            if (To != null && To != DateTime.MinValue)
                To = To.Value.Date.AddDays(1).AddSeconds(-1);

            OperacionTipoIds ??= Array.Empty<long>();
            ProductoIds ??= Array.Empty<long>();
        }
    }
}

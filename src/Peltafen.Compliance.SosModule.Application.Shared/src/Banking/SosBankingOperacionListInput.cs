/*
 * Paged filter input for banking operations, normalized the same way as the Alyc operation list
 * input: dates become a whole-day range and both id arrays stay non-null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.SosModule.Banking
{
    public class SosBankingOperacionListInput : PagedInputDto, IShouldNormalize
    {
        public SosBankingOperacionListInput()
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
            // Unset means null or DateTime.MinValue and becomes null; a set date is cut to
            // midnight.
            From = From == null || From == DateTime.MinValue ? null : (DateTime?)From.Value.Date;
            To = To == null || To == DateTime.MinValue ? null : (DateTime?)To.Value.Date;

            // Null on either side makes the comparison false, so swapping needs both dates set and
            // reversed.
            if (From > To)
            {
                var tmp = To;
                To = From;
                From = tmp;
            }

            // Example: To at 17:40 becomes 23:59:59 of the same day, so that whole day is
            // included.
            if (To != null && To != DateTime.MinValue)
                To = To.Value.Date.AddDays(1).AddSeconds(-1);

            OperacionTipoIds ??= Array.Empty<long>();
            ProductoIds ??= Array.Empty<long>();
        }
    }
}

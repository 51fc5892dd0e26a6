/*
 * Holds the paging and filter criteria for listing these operations, and implements ABP's
 * IShouldNormalize so Normalize tidies them after validation and before the service reads them.
 */
using System;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.SosModule.Concesionarios
{
    public class SosConcesionariosOperacionListInput : PagedInputDto, IShouldNormalize
    {
        /// <summary>
        /// Arrays start empty so a fresh input can be iterated without null checks.
        /// </summary>
        public SosConcesionariosOperacionListInput()
        {
            OperacionTipoIds = new long[0];
            ProductoIds = new long[0];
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
            // A time of day is dropped, and DateTime.MinValue counts as "no bound".
            From = From == null || From == DateTime.MinValue ? (DateTime?)null : From.Value.Date;
            To = To == null || To == DateTime.MinValue ? (DateTime?)null : To.Value.Date;
            // Lifted comparison is false when either side is null, so the swap happens only when
            // both bounds are set. Example: From 10 Mar and To 5 Mar become From 5 Mar and To 10
            // Mar.
            if (From > To)
            {
                var tmp = To;
                To = From;
                From = tmp;
            }
            if (To != null && To != DateTime.MinValue)
            {
                // Makes the upper bound inclusive for its whole day: 10 Mar becomes 10 Mar
                // 23:59:59.
                To = To.Value.Date.AddDays(1).AddSeconds(-1);
            }
            // A client may send null explicitly, which overrides the constructor default.
            if (OperacionTipoIds == null)
            {
                OperacionTipoIds = new long[0];
            }
            if (ProductoIds == null)
            {
                ProductoIds = new long[0];
            }
        }
    }
}

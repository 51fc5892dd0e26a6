/*
 * Holds the paging and filter criteria for listing these operations. As an IShouldNormalize, its
 * Normalize runs after validation and turns the date range and id filters into a consistent shape.
 */
using System;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.SosModule.Cva
{
    public class SosCvaOperacionListInput : PagedInputDto, IShouldNormalize
    {
        /// <summary>
        /// Starting with empty arrays lets consumers iterate filters without a null check.
        /// </summary>
        public SosCvaOperacionListInput()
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
            // Strips the time and treats MinValue like a missing bound.
            From = From == null || From == DateTime.MinValue ? (DateTime?)null : From.Value.Date;
            To = To == null || To == DateTime.MinValue ? (DateTime?)null : To.Value.Date;
            // Nullable comparison yields false if either bound is null, so only two set bounds can
            // be swapped when reversed.
            if (From > To)
            {
                var tmp = To;
                To = From;
                From = tmp;
            }
            if (To != null && To != DateTime.MinValue)
            {
                // Extends To to the last second of its day; for example, 5 Mar becomes 5 Mar
                // 23:59:59.
                To = To.Value.Date.AddDays(1).AddSeconds(-1);
            }
            // An explicit null from the caller replaces the constructor's empty array, so it is
            // reset here.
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

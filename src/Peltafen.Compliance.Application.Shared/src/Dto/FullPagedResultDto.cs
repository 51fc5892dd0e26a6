/*
 * Paged result carrying TotalUnfilteredCount beside the base TotalCount and items.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;

namespace Peltafen.Compliance.Dto
{
    public class FullPagedResultDto<T> : PagedResultDto<T>
    {
        public int TotalUnfilteredCount { get; set; }
        /// <summary>
        /// The base constructor stores totalCount and items; this one adds only the unfiltered
        /// count.
        /// </summary>
        public FullPagedResultDto(int totalCount, int totalUnfilteredCount, IReadOnlyList<T> items)
            : base(totalCount, items)
        {
            TotalUnfilteredCount = totalUnfilteredCount;
        }

    }
}

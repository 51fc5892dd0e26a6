/*
 * Selects one tenant and a From to To date range for which usage is reported.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.LdiModule.Usage
{
    public class LdiServiceUsageByTenantInput
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public DateTime From { get; set; }

        [Required]
        public DateTime To { get; set; }
    }
}

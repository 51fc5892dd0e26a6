/*
 * Records one origin of an alert as a free-form kind and identifier pair, each up to 256
 * characters and belonging to a tenant. A required IsUnusual flag is stored with an optional time,
 * user id and unbounded reason, and the Alert navigation pairs with AlertId.
 */
using Abp.Domain.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System;

namespace Peltafen.Compliance.SosModule.Alerts
{
    [Table("AlertOriginIdentifier", Schema = "Sos")]
    public class SosAlertOriginIdentifier : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long AlertId { get; set; }

        [Required]
        [MaxLength(256)]
        public string OriginKind { get; set; }

        [Required]
        [MaxLength(256)]
        public string OriginIdentifier { get; set; }

        [Required]
        public bool IsUnusual { get; set; }

        public DateTime? IsUnusualTime { get; set; }

        public long? IsUnusualUserId { get; set; }

        public string IsUnusualReason { get; set; }

        public SosAlert Alert { get; set; }
    }
}

/*
 * Records one log entry for an alert in Sos.AlertSystemLog; the ABP base class adds CreationTime
 * and CreatorUserId, which EF pairs with CreatorUser by name, as it pairs AlertId with Alert.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.SosModule.Alerts
{
    [Table("AlertSystemLog", Schema = "Sos")]
    public class SosAlertSystemLog : CreationAuditedEntity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long AlertId { get; set; }

        [Required, MaxLength(24)]
        public string LogKind { get; set; }

        /// <summary>
        /// No MaxLength is set, so its length is not limited.
        /// </summary>
        [Required]
        public string LogData { get; set; }

        public SosAlert Alert { get; set; }

        public User CreatorUser { get; set; }
    }
}

/*
 * Each row in Sos.AlertOriginRuleRecord holds a single ColumnValue placed by RuleId, RecordNumber
 * and ColumnOrder, so a record with several columns takes several rows sharing one RecordNumber.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.SosModule.Alerts
{
    [Table("AlertOriginRuleRecord", Schema = "Sos")]
    public class SosAlertOriginRuleRecord : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long RuleId { get; set; }

        [Required, MaxLength(256)]
        public string OriginIdentifier { get; set; }

        [Required]
        public int RecordNumber { get; set; }

        [Required]
        public int ColumnOrder { get; set; }

        /// <summary>
        /// Optional and capped at 200 characters, while OriginIdentifier allows 256.
        /// </summary>
        [MaxLength(200)]
        public string ColumnValue { get; set; }
    }
}

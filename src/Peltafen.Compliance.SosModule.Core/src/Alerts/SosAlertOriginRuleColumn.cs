/*
 * Stores one labelled column in Sos.AlertOriginRuleColumn, tied to a rule only through the RuleId
 * value, with Order placing the column among those sharing that RuleId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.SosModule.Alerts
{
    [Table("AlertOriginRuleColumn", Schema = "Sos")]
    public class SosAlertOriginRuleColumn : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long RuleId { get; set; }

        [Required]
        public int Order { get; set; }

        [Required, MaxLength(100)]
        public string ColumnLabel { get; set; }
    }
}

/*
 * Maps one rule row of the Sos.AlertOriginRule table, keyed by the long Id inherited from
 * Entity<long>; AlertId refers to an alert by value only, since no navigation property is
 * declared.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.SosModule.Alerts
{
    [Table("AlertOriginRule", Schema = "Sos")]
    public class SosAlertOriginRule : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long AlertId { get; set; }

        [Required, MaxLength(64)]
        public string InfoServiceName { get; set; }

        [Required, MaxLength(64)]
        public string DataSetName { get; set; }

        /// <summary>
        /// Unlike the other strings here, it has no [Required], so it may be null.
        /// </summary>
        [MaxLength(64)]
        public string OriginOperation { get; set; }

        [Required]
        public bool IsMatch { get; set; }

        [Required]
        public int Count { get; set; }
    }
}

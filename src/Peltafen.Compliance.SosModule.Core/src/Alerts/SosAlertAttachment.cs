/*
 * Records a file attached to an alert, holding the alert id as a plain value and linking a stored
 * binary object by Guid through the BinaryObject navigation. FullAuditedEntity adds ABP's
 * creation, modification and soft-deletion audit columns.
 */
using Abp.Domain.Entities.Auditing;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.SosModule.Alerts
{
    [Table("AlertAttachment", Schema = "Sos")]
    public class SosAlertAttachment : FullAuditedEntity<long>
    {
        [Required]
        public long AlertId { get; set; }

        [Required]
        public Guid BinaryObjectId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Description { get; set; }

        public string Notes { get; set; }

        [MaxLength(128)]
        public string ExternalIdentifier { get; set; }

        [Required]
        public int TenantId { get; set; }

        // FK

        public BinaryObject BinaryObject { get; set; }
    }
}

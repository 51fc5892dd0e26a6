/*
 * Entity in Cho.CheckOneBatchControlConfig naming a batch control and the segment (up to 128
 * characters) it runs over, plus a SearchModifiedPeopleOnly flag. The unique index on Name and
 * TenantId rejects a repeated name within one tenant.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.ChoModule.Batch
{
    /// <summary>
    /// Full-audited batch control of the checking service; Name is unique per tenant.
    /// </summary>
    [Table("CheckOneBatchControlConfig", Schema = "Cho")]
    [Microsoft.EntityFrameworkCore.Index(nameof(Name), nameof(TenantId), IsUnique = true, Name = "UK_CheckOneBatchControlConfig_1")]
    public class CheckOneBatchControlConfig : FullAuditedEntity<long>
    {
        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        [Required]
        [MaxLength(128)]
        public string SegmentName { get; set; }

        public bool SearchModifiedPeopleOnly { get; set; }
    }
}

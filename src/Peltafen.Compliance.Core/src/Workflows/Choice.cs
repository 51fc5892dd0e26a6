using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// A choice offered at a step; forwarding a job with it opens one job per target.
    /// </summary>
    [Table("Choice", Schema = "Workflows")]
    public class Choice : AuditedEntity<string>, IMustHaveTenant
    {
        [Key]
        [MaxLength(50)]
        public override string Id { get; set; }

        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string StepId { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }
    }
}

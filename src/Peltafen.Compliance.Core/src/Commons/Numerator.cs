using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// A named counter of a tenant (e.g. "Sos.Case@12"); LastValue is the last number handed out.
    /// </summary>
    [Table("Numerator", Schema = "Commons")]
    public class Numerator : Entity<string>, IMustHaveTenant
    {
        [Key]
        [MaxLength(128)]
        public override string Id { get; set; }

        public int TenantId { get; set; }

        public long LastValue { get; set; }
    }
}

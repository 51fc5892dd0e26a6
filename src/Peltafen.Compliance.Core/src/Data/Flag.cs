using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// A flag set for a tenant; its id is "flagId@tenantId". A flag is on when its row exists.
    /// </summary>
    [Table("Flag", Schema = "dbo")]
    public class Flag : Entity<string>
    {
        [Key]
        [MaxLength(256)]
        public override string Id { get; set; }
    }
}

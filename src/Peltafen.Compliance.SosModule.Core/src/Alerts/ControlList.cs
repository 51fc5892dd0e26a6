using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// A person on a control list; an active entry makes the person's alerts forceable (the
    /// alert list's IsForzable).
    /// </summary>
    [Table("ControlList", Schema = "Sos")]
    public class ControlList : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long PersonId { get; set; }

        [Required]
        public bool Active { get; set; }
    }
}

/*
 * Entity in Cho.CheckOneTelefonos holding one Telefono and its Tipo, each optional and up to 50
 * characters, tied to a check by CheckOneId within a tenant.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    /// <summary>
    /// One phone number per row for a check.
    /// </summary>
    [Table("CheckOneTelefonos", Schema = "Cho")]
    public class CheckOneTelefonos : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        [MaxLength(50)]
        public string Telefono { get; set; }

        [MaxLength(50)]
        public string Tipo { get; set; }
    }
}

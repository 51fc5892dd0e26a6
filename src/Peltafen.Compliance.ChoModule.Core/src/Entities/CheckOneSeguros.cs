/*
 * One Seguros row of a check, in Cho.CheckOneSeguros, joined to its parent through CheckOneId. It
 * has only two name columns, each capped at 50 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneSeguros", Schema = "Cho")]
    public class CheckOneSeguros : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        [MaxLength(50)]
        public string NombreSeguro { get; set; }

        [MaxLength(50)]
        public string NombreRiesgo { get; set; }

        // Navigation property
        public CheckOne CheckOne { get; set; }
    }
}

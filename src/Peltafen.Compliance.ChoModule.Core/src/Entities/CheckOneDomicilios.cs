/*
 * One Domicilios row of a check, in Cho.CheckOneDomicilios, joined to its parent through
 * CheckOneId and the CheckOne navigation. DomiciliosCant on the parent is stored independently of
 * these rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneDomicilios", Schema = "Cho")]
    public class CheckOneDomicilios : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        /// <summary>
        /// Unbounded text column, unlike the 50-character limits on the other address parts.
        /// </summary>
        public string Domicilio { get; set; }

        [MaxLength(50)]
        public string Provincia { get; set; }

        [MaxLength(50)]
        public string Localidad { get; set; }

        [MaxLength(50)]
        public string Pais { get; set; }

        [MaxLength(50)]
        public string CodigoPostal { get; set; }

        // Navigation property
        public CheckOne CheckOne { get; set; }
    }
}

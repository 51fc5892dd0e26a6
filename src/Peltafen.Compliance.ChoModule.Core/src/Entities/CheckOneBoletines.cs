/*
 * One Boletines row of a check, in Cho.CheckOneBoletines, joined to its parent through CheckOneId
 * and the CheckOne navigation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneBoletines", Schema = "Cho")]
    public class CheckOneBoletines : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        /// <summary>
        /// Nullable; an absent Anio stays null.
        /// </summary>
        public int? Anio { get; set; }

        [MaxLength(50)]
        public string Pais { get; set; }

        [MaxLength(191)]
        public string Provincia { get; set; }

        /// <summary>
        /// Extracto and UrlDocumento carry no MaxLength, so EF maps them to unbounded text columns.
        /// </summary>
        public string Extracto { get; set; }

        public string UrlDocumento { get; set; }

        // Navigation property
        public CheckOne CheckOne { get; set; }
    }
}

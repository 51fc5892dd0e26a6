/*
 * One Sancionado row of a check, in Cho.CheckOneSancionado, joined to its parent through
 * CheckOneId. Its columns match CheckOnePEP and CheckOneSujetoObligado.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOneSancionado", Schema = "Cho")]
    public class CheckOneSancionado : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        [MaxLength(50)]
        public string Fuente { get; set; }

        public string Url { get; set; }

        [MaxLength(191)]
        public string Cargo { get; set; }

        public DateTime? FechaNovedad { get; set; }


        /// <summary>
        /// Nullable decimal with no precision set in the class, so EF's default applies.
        /// </summary>
        public decimal? Precision { get; set; }


        // Navigation property
        public CheckOne CheckOne { get; set; }
    }
}

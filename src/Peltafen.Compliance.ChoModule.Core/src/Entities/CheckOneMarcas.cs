/*
 * One Marcas row of a check, in Cho.CheckOneMarcas, joined to its parent through CheckOneId and
 * the CheckOne navigation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{

    [Table("CheckOneMarcas", Schema = "Cho")]
    public class CheckOneMarcas : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CheckOneId { get; set; }

        [MaxLength(50)]
        public string NumeroActa { get; set; }

        /// <summary>
        /// Tipo is capped at 20 characters and Marca at 191; the other strings are capped at 50.
        /// </summary>
        [MaxLength(20)]
        public string Tipo { get; set; }

        [MaxLength(191)]
        public string Marca { get; set; }

        [MaxLength(50)]
        public string Clase { get; set; }

        // Navigation property
        public CheckOne CheckOne { get; set; }
    }
}

/*
 * Entity in Cho.CheckOneTerrorismo holding one hit tied to a check by CheckOneId. Fuente is up to
 * 50 characters, Url unbounded and Cargo up to 191, with FechaNovedad and Precision optional. Only
 * TenantId and CheckOneId are required.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.ChoModule.Entities
{
    /// <summary>
    /// Terrorism list hit; shares its field layout with the other list-match tables.
    /// </summary>
    [Table("CheckOneTerrorismo", Schema = "Cho")]
    public class CheckOneTerrorismo : Entity<long>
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

        public decimal? Precision { get; set; }
    }
}

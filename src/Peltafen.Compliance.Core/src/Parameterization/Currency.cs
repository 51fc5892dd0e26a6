/*
 * Currency catalog in the Parameterization schema. It has no tenant column, so every tenant reads
 * the same rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Parameterization
{
    [Table("Currency", Schema = "Parameterization")]
    public class Currency : Entity<long>
    {
        [Required]
        [MaxLength(128)]
        public string Name { get; set; }

        /// <summary>
        /// Symbol and IsoCode may be null. Only their length is limited.
        /// </summary>
        [MaxLength(16)]
        public string Symbol { get; set; }

        [MaxLength(8)]
        public string IsoCode { get; set; }
    }
}

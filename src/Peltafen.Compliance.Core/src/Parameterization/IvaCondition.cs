/*
 * VAT condition catalog in the Parameterization schema, kept as one list per country.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Parameterization
{
    /// <summary>
    /// A VAT condition of a country.
    /// </summary>
    [Table("IvaCondition", Schema = "Parameterization")]
    public class IvaCondition : Entity<long>
    {
        [Required]
        [MaxLength(128)]
        public string Name { get; set; }

        /// <summary>
        /// Plain id with no navigation property, so the country is never loaded with the row.
        /// </summary>
        public long CountryId { get; set; }
    }
}

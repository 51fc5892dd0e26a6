/*
 * Country entity at the top of the Geo chain, which State rows refer to by CountryId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Parameterization.Geo
{
    [Table("Country", Schema = "Geo")]
    public class Country : Entity<long>, ISoftDelete
    {
        public Country()
        {
        }

        public Country(string name, string swiftCode)
        {
            Name = name;
            SwiftCode = swiftCode;
        }

        [Required]
        [MaxLength(128)]
        public string Name { get; set; }

        [MaxLength(16)]
        public string SwiftCode { get; set; }

        /// <summary>
        /// ABP soft delete: deleting a country sets this flag instead of removing the row, so a
        /// State's CountryId still points at it while default queries skip it.
        /// </summary>
        public bool IsDeleted { get; set; }
    }
}

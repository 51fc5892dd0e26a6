/*
 * State entity in Geo, the middle level of the chain. It belongs to a Country by CountryId, and
 * City rows refer to it by StateId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Parameterization.Geo
{
    [Table("State", Schema = "Geo")]
    public class State : Entity<long>
    {
        public State()
        {
        }

        public State(string name, long countryId)
        {
            Name = name;
            CountryId = countryId;
        }

        [Required]
        [MaxLength(128)]
        public string Name { get; set; }

        public long CountryId { get; set; }

        /// <summary>
        /// Navigation over CountryId, which the constructor sets without loading this.
        /// </summary>
        public Country Country { get; set; }
    }
}

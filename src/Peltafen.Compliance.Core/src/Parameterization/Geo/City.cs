/*
 * City entity in the Geo schema. Each city refers to a State by StateId, and that State refers to
 * its Country, which forms the geographic chain.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Parameterization.Geo
{
    [Table("City", Schema = "Geo")]
    public class City : Entity<long>
    {
        public City()
        {
        }

        public City(string name, long stateId, string zipCode)
        {
            Name = name;
            StateId = stateId;
            ZipCode = zipCode;
        }

        [Required]
        [MaxLength(128)]
        public string Name { get; set; }

        public long StateId { get; set; }

        [MaxLength(16)]
        public string ZipCode { get; set; }

        /// <summary>
        /// Navigation over StateId. The constructor sets only the id and leaves this unloaded.
        /// </summary>
        public State State { get; set; }
    }
}

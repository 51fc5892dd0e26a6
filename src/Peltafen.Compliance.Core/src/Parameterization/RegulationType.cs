using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Parameterization
{
    /// <summary>
    /// A kind of regulatory look-up of a country (e.g. "IvaCondition", "ActividadAfip"); its
    /// values are the RegulationParameters.
    /// </summary>
    [Table("RegulationType", Schema = "Parameterization")]
    public class RegulationType : Entity<long>
    {
        public RegulationType()
        {
        }

        public RegulationType(string name, long countryId)
        {
            Name = name;
            CountryId = countryId;
        }

        [Required]
        [MaxLength(128)]
        public string Name { get; set; }

        public long CountryId { get; set; }

        public ICollection<RegulationParameter> RegulationParameters { get; set; }
    }
}

/*
 * Value row of a RegulationType. The parent lists these in its RegulationParameters collection,
 * and each value reaches its parent, and through it the parent's country, by RegulationTypeId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Parameterization
{
    /// <summary>
    /// One value of a regulatory look-up (RegulationType).
    /// </summary>
    [Table("RegulationParameter", Schema = "Parameterization")]
    public class RegulationParameter : Entity<long>
    {
        public RegulationParameter()
        {
        }

        public RegulationParameter(string name, long regulationTypeId)
        {
            Name = name;
            RegulationTypeId = regulationTypeId;
        }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        public long RegulationTypeId { get; set; }

        /// <summary>
        /// ForeignKey names RegulationTypeId as the key behind this navigation, whose name differs
        /// from the id's.
        /// </summary>
        [ForeignKey(nameof(RegulationTypeId))]
        public RegulationType Regulation { get; set; }
    }
}

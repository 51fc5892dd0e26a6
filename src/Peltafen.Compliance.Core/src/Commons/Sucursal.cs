/*
 * A tenant's soft-deletable Sucursal of one Empresa, stored in the Commons schema. It has a
 * required EmpresaId and Name, plus optional, length-limited street, number and zip fields. Its
 * location refers to Country, State and City from Parameterization.Geo through three nullable ids,
 * so any of them may be absent.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.Parameterization.Geo;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// A branch of an Empresa; one branch of each Empresa is its headquarters.
    /// </summary>
    [Table("Sucursal", Schema = "Commons")]
    public class Sucursal : Entity, IMustHaveTenant, ISoftDelete
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public int EmpresaId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        public bool Headquarter { get; set; }

        [MaxLength(256)]
        public string Street { get; set; }

        [MaxLength(20)]
        public string StreetNo { get; set; }

        [MaxLength(16)]
        public string ZipCode { get; set; }

        /// <summary>
        /// The three location ids are set independently, and each is null when that level is not
        /// recorded; the matching navigation property is then empty.
        /// </summary>
        public long? CountryId { get; set; }

        public long? StateId { get; set; }

        public long? CityId { get; set; }

        public bool IsDeleted { get; set; }

        public Empresa Empresa { get; set; }

        public Country Country { get; set; }

        public State State { get; set; }

        public City City { get; set; }
    }
}

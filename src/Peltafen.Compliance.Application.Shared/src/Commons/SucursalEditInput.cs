/*
 * Input for saving a branch of an Empresa; Name is required, at most 256 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Commons
{
    public class SucursalEditInput
    {
        public int? Id { get; set; }

        public int EmpresaId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        public bool Headquarter { get; set; }

        /// <summary>
        /// The country, state and city ids are each nullable, so a branch may leave any place
        /// unset.
        /// </summary>
        public long? CountryId { get; set; }

        public long? StateId { get; set; }

        public long? CityId { get; set; }
    }
}

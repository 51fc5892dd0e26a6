/*
 * Carries an account-person link for editing, with nested objects beside the account, person,
 * relation type and signer type ids; Id may be null.
 */
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosCuentaPersonEditInput
    {
        public SosCuentaDto Cuenta { get; set; }
        public PersonDto2 Person { get; set; }
        public DescriptiveDto TipoRelacion { get; set; }
        public DescriptiveDto TipoFirmante { get; set; }

        public long? Id { get; set; }
        /// <summary>
        /// As non-nullable longs, these ids satisfy [Required] even when they are 0.
        /// </summary>
        [Required]
        public long CuentaId { get; set; }
        [Required]
        public long PersonId { get; set; }
        [Required]
        public long TipoRelacionId { get; set; }
        public long? TipoFirmanteId { get; set; }
        public System.DateTime? FechaAltaRelacion { get; set; }
    }
}

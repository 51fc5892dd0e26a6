/*
 * Holds the create or edit form for that configuration. Name is required and limited to 50
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAperturacionOperacionCuentaPersonConfigEditInput
    {
        public long[] TipoRelacionFilter { get; set; }

        public long[] TipoFirmanteFilter { get; set; }

        public long? Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        public int? EmpresaId { get; set; }

        public string SerializedTipoRelacionFilter { get; set; }

        /// <summary>
        /// The serialized signer filter is limited to 50 characters, while the serialized relation
        /// filter has no length limit.
        /// </summary>
        [MaxLength(50)]
        public string SerializedTipoFirmanteFilter { get; set; }
    }
}

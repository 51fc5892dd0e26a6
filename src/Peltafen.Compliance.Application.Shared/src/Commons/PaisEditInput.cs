/*
 * Input for saving a country like PaisDto; only Name is checked, required and at most 128
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Commons
{
    public class PaisEditInput
    {
        public long? Id { get; set; }

        [Required]
        [MaxLength(128)]
        public string Name { get; set; }

        /// <summary>
        /// Has no annotation, so no check is applied to it.
        /// </summary>
        public string Swift { get; set; }

        public int RiskLevel { get; set; }

        public bool ParaisoFiscal { get; set; }

        public bool PaisNoColaborativoGAFI { get; set; }
    }
}

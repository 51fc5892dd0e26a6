/*
 * Input for saving an Empresa; Name is required, at most 256 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Commons
{
    public class EmpresaEditInput
    {
        public int? Id { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }
    }
}

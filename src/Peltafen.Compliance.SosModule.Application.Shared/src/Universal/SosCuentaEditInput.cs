/*
 * Carries account fields for editing, validated by data annotations: the number is required and at
 * most 30 characters, and the name is at most 50.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosCuentaEditInput
    {
        public long? Id { get; set; }

        [Required]
        [MaxLength(30)]
        public string NumeroCuenta { get; set; }
        /// <summary>
        /// These ids are non-nullable, so [Required] is met by the default of 0.
        /// </summary>
        [Required]
        public long TipoCuentaId { get; set; }
        [Required]
        public int EmpresaId { get; set; }
        [MaxLength(50)]
        public string Nombre { get; set; }
        public System.DateTime? FechaApertura { get; set; }
        public decimal? LimiteDescubierto { get; set; }
        public decimal? PerfilTransaccional { get; set; }
        public decimal? PerfilDocumental { get; set; }
        public System.DateTime? LastActivity { get; set; }
    }
}

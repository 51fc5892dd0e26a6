/*
 * Carries one CheckOne record for a TenantId and UserId: identity and personal data, nullable
 * per-category counts, NSE values, the Json text and Pdf bytes, timestamps, and the request
 * fields. It holds no logic. When it is used as an ABP service input, validation enforces its
 * Required and MaxLength attributes.
 */
using Abp.Application.Services.Dto;
using System;
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneDto : EntityDto<long>
    {
        [Required]
        public int TenantId { get; set; }
        public string TenantDisplay { get; set; }

        [Required]
        public long UserId { get; set; }

        /// <summary>
        /// Identificador is the only required string: null or an empty string fails Required, and
        /// more than 50 characters fails MaxLength.
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string Identificador { get; set; }

        /// <summary>
        /// Each MaxLength here counts characters, e.g. a 192-character Nombre fails while a
        /// 191-character one passes.
        /// </summary>
        [MaxLength(191)]
        public string Nombre { get; set; }

        public string Tipo { get; set; }

        public DateTime? FechaNacimiento { get; set; }

        /// <summary>
        /// Every ...Cant count and every numeric value in this type is nullable, so a null stays
        /// distinct from a reported 0.
        /// </summary>
        public int? EdadPersona { get; set; }

        public int? DomiciliosCant { get; set; }

        [MaxLength(191)]
        public string LugarNacimiento { get; set; }

        [MaxLength(150)]
        public string Nacionalidad { get; set; }


        public string Actividad { get; set; }


        public int? ActividadCant { get; set; }


        public int? ImpuestosCant { get; set; }


        public string Impuestos { get; set; }

        public int? MarcasCant { get; set; }

        public int? CendeuCant { get; set; }

        public decimal? CreditoPromedio { get; set; }

        public int? ChequesRechazadosCant { get; set; }

        public int? FacturasApocrifasCant { get; set; }

        public int? LicitacionesCant { get; set; }

        public bool? TieneCompras { get; set; }
        [MaxLength(20)]
        public string EstadoFiscal { get; set; }

        [MaxLength(5)]
        public string Genero { get; set; }

        public decimal? MontoImportaciones { get; set; }

        public decimal? MontoExportaciones { get; set; }

        public bool? DefuncionReportada { get; set; }

        [MaxLength(100)]
        public string Profesion { get; set; }

        [MaxLength(100)]
        public string EstadoCivil { get; set; }

        public int? ClasePersona { get; set; }

        public int? TelefonosCant { get; set; }

        public int? RelFamiliaresCant { get; set; }

        public int? RelConocidosCant { get; set; }

        public int? SegurosCant { get; set; }

        public int? LegalesCant { get; set; }

        public int? BoletinesCant { get; set; }

        public int? PEPCant { get; set; }

        public int? TerrorismoCant { get; set; }

        public int? SancionadoCant { get; set; }

        public int? SujetoObligadoCant { get; set; }

        public int? NoticiasAdversasCant { get; set; }

        public int? RelSociedadesCant { get; set; }

        public int? QuiebrasCant { get; set; }

        /// <summary>
        /// NSEClase is capped at 20 characters, while NSEMinimo and NSEMaximo are decimals with no
        /// range attribute.
        /// </summary>
        [MaxLength(20)]
        public string NSEClase { get; set; }


        public decimal? NSEMinimo { get; set; }


        public decimal? NSEMaximo { get; set; }


        /// <summary>
        /// Json is unbounded text and Pdf is raw bytes, so an instance with both set can be large.
        /// </summary>
        public string Json { get; set; }


        public byte[] Pdf { get; set; }

        /// <summary>
        /// EntityDto&lt;long&gt; adds only Id, so these two nullable timestamps are the only dates
        /// of this kind on the record.
        /// </summary>
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// These four strings share their names with RequestOnLineInput members; that type uses
        /// TipoPersona where this one uses Tipo.
        /// </summary>
        public string Solicitud { get; set; }
        public string DomiciliosOtros { get; set; }
        public string ObservacionesOtros { get; set; }
        public string PaisOtros { get; set; }
    }
}

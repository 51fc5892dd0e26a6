/*
 * Carries one operation record with a string Id and creation audit fields. It holds only flat ids,
 * with no nested display DTOs. Beside the shared operation fields, it adds funds origin, payment
 * mode and channel ids, concessionaire identification and province, and vehicle type, model and
 * version.
 */
using System;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.SosModule.Cva
{
    public class SosCvaOperacionDto : CreationAuditedEntityDto<string>
    {
        public bool EsManual { get; set; }

        public int Expansion { get; set; }

        public string ExpansionFromId { get; set; }

        public string ExpansionConfig { get; set; }

        public string AcumulatorInfo { get; set; }

        public string AlertConfigurations { get; set; }

        public string OperacionNro { get; set; }

        public long OperacionTipoId { get; set; }

        public DateTime FechaOperacion { get; set; }

        public DateTime FechaInformacion { get; set; }

        public long PersonId { get; set; }

        public long? CuentaId { get; set; }

        public long? ProductoId { get; set; }

        public long? OrigenFondosId { get; set; }

        /// <summary>
        /// Payment mode is the only non-nullable id among the added links, so when it is left unset
        /// it arrives as 0.
        /// </summary>
        public long ModalidadPagoId { get; set; }

        public long? CanalOperacionId { get; set; }

        public long MonedaOperacionId { get; set; }

        public decimal MontoMonedaOperacion { get; set; }

        /// <summary>
        /// Monetary values use decimal. Coeficiente below is double, so combining them needs a
        /// cast.
        /// </summary>
        public decimal MontoMonedaLocal { get; set; }

        public double Coeficiente { get; set; }

        public int EmpresaTransaccionId { get; set; }

        public int? SucursalTransaccionId { get; set; }

        /// <summary>
        /// These links are optional; a null id means the value was not given.
        /// </summary>
        public long? IdentificacionConcesionarioId { get; set; }

        public long? ProvinciaConcesionarioId { get; set; }

        public long? VehiculoTipoId { get; set; }

        public string VehiculoModelo { get; set; }

        public string VehiculoVersion { get; set; }

        public string Comentarios { get; set; }

        /// <summary>
        /// Business-rule state travels as an identifier string plus three flags.
        /// </summary>
        public string BusinessRulesIdentfier { get; set; }

        public bool SkipBusinessRules0 { get; set; }

        public bool BusinessRules0 { get; set; }

        public bool BusinessRules1 { get; set; }
    }
}

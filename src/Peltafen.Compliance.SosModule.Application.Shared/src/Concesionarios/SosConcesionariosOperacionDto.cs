/*
 * Carries one operation record, with a string Id and creation audit fields inherited from ABP's
 * CreationAuditedEntityDto, between the application layer and its callers. Most references appear
 * twice: as a flat id used for storage and filtering, and as a nested DTO used for display.
 * Optional links use nullable ids, and the payment breakdown uses nullable decimals. Flags and
 * serialized text fields record expansion, accumulation and business-rule state.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Concesionarios
{
    public class SosConcesionariosOperacionDto : CreationAuditedEntityDto<string>
    {
        /// <summary>
        /// Nested counterpart of OperacionTipoId; Person, Cuenta, Producto, MonedaOperacion,
        /// EmpresaTransaccion and SucursalTransaccion pair with their ids in the same way.
        /// </summary>
        public DescriptiveDto OperacionTipo { get; set; }

        public PersonDto2 Person { get; set; }

        public SosCuentaDto Cuenta { get; set; }

        public DescriptiveDto Producto { get; set; }

        public SosMonedaDto MonedaOperacion { get; set; }

        public EmpresaDto EmpresaTransaccion { get; set; }

        public SucursalDto SucursalTransaccion { get; set; }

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

        public long MonedaOperacionId { get; set; }

        /// <summary>
        /// Amounts are decimal but Coeficiente is double, so any arithmetic that mixes them needs
        /// an explicit conversion.
        /// </summary>
        public decimal MontoMonedaOperacion { get; set; }

        public decimal MontoMonedaLocal { get; set; }

        public double Coeficiente { get; set; }

        public int EmpresaTransaccionId { get; set; }

        public int? SucursalTransaccionId { get; set; }

        /// <summary>
        /// Unlike the other person link, this id has no nested DTO beside it.
        /// </summary>
        public long? PersonIntervinienteId { get; set; }

        public string Dominio { get; set; }

        public DateTime? FechaFactura { get; set; }

        public string NumeroFactura { get; set; }

        public string NumeroRecibo { get; set; }

        /// <summary>
        /// Each payment part is nullable, so a missing value stays distinct from an explicit zero.
        /// </summary>
        public decimal? MontoFactura { get; set; }

        public decimal? MontoCheque { get; set; }

        public decimal? MontoDeposito { get; set; }

        public decimal? MontoEfectivo { get; set; }

        public decimal? MontoFinanciado { get; set; }

        public decimal? MontoTomaUsado { get; set; }

        public decimal? MontoTransferencia { get; set; }

        public string Comentarios { get; set; }

        public string BusinessRulesIdentfier { get; set; }

        public bool SkipBusinessRules0 { get; set; }

        public bool BusinessRules0 { get; set; }

        public bool BusinessRules1 { get; set; }
    }
}

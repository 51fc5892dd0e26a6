/*
 * Operation data keyed by a string id with creation audit fields, carrying related objects such as
 * type, boleto, person, account, currency, company, branch and country next to their ids, plus
 * expansion and accumulator text, transaction details and business rule flags.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Alyc
{
    public class SosAlycOperacionDto : CreationAuditedEntityDto<string>
    {
        /// <summary>
        /// Each related object here has a matching id field further down; objects and ids are
        /// separate properties, and nothing in this class keeps them in step.
        /// </summary>
        public DescriptiveDto OperacionTipo { get; set; }
        public SosAlycBoletoDto Boleto { get; set; }
        public PersonDto2 Person { get; set; }
        public SosCuentaDto Cuenta { get; set; }
        public DescriptiveDto Producto { get; set; }
        public DescriptiveDto OrigenFondos { get; set; }
        public DescriptiveDto ModalidadPago { get; set; }
        public UserListDto OficialCuentaUser { get; set; }
        public SosMonedaDto MonedaOperacion { get; set; }
        public EmpresaDto EmpresaTransaccion { get; set; }
        public SucursalDto SucursalTransaccion { get; set; }
        public PaisDto PaisTransaccion { get; set; }
        public IdentificationTypeDto BeneficiarioIdentificationType { get; set; }

        public bool EsManual { get; set; }
        /// <summary>
        /// Expansion is a whole number and ExpansionFromId shares the string type of Id;
        /// ExpansionConfig, AcumulatorInfo and AlertConfigurations are kept as plain strings.
        /// </summary>
        public int Expansion { get; set; }
        public string ExpansionFromId { get; set; }
        public string ExpansionConfig { get; set; }
        public string AcumulatorInfo { get; set; }
        public string AlertConfigurations { get; set; }

        public string OperacionNro { get; set; }
        public long OperacionTipoId { get; set; }
        public DateTime FechaOperacion { get; set; }
        public DateTime FechaInformacion { get; set; }
        public DateTime FechaConcertacion { get; set; }
        public DateTime FechaLiquidacion { get; set; }
        /// <summary>
        /// BoletoId is nullable, as are the product, fund origin, payment, officer, branch, country
        /// and beneficiary type ids; PersonId, CuentaId, MonedaOperacionId and EmpresaTransaccionId
        /// are not.
        /// </summary>
        public long? BoletoId { get; set; }
        public long PersonId { get; set; }
        public long CuentaId { get; set; }
        public long? ProductoId { get; set; }
        public long? OrigenFondosId { get; set; }
        public long? ModalidadPagoId { get; set; }
        public long? OficialCuentaUserId { get; set; }
        public long MonedaOperacionId { get; set; }
        /// <summary>
        /// Amounts are decimal in both operation and local currency, while Coeficiente is a
        /// nullable double and Cotizacion is text.
        /// </summary>
        public decimal MontoMonedaOperacion { get; set; }
        public decimal MontoMonedaLocal { get; set; }
        public double? Coeficiente { get; set; }
        public int EmpresaTransaccionId { get; set; }
        public int? SucursalTransaccionId { get; set; }
        public long? PaisTransaccionId { get; set; }
        public string CodigoSwift { get; set; }
        public string BancoCorresponsal { get; set; }
        public string BancoGirado { get; set; }
        public string Cotizacion { get; set; }
        public string BeneficiarioIdentification { get; set; }
        public long? BeneficiarioIdentificationTypeId { get; set; }

        /// <summary>
        /// Business rule fields are one identifier string and three independent flags.
        /// </summary>
        public string BusinessRulesIdentfier { get; set; }
        public bool SkipBusinessRules0 { get; set; }
        public bool BusinessRules0 { get; set; }
        public bool BusinessRules1 { get; set; }
    }
}

/*
 * Banking operation data keyed by a string id with creation audit fields, carrying related type,
 * person, account, product, officer, currency, company and branch objects next to their ids, plus
 * expansion and accumulator text, amounts, counterpart text fields and business rule flags.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Banking
{
    public class SosBankingOperacionDto : CreationAuditedEntityDto<string>
    {
        public DescriptiveDto OperacionTipo { get; set; }
        public PersonDto2 Person { get; set; }
        public SosCuentaDto Cuenta { get; set; }
        public DescriptiveDto Producto { get; set; }
        public UserListDto OficialCuentaUser { get; set; }
        public SosMonedaDto MonedaOperacion { get; set; }
        public EmpresaDto EmpresaTransaccion { get; set; }
        public SucursalDto SucursalTransaccion { get; set; }

        /// <summary>
        /// Expansion fields match the Alyc operation DTO: an integer, a source id of the same
        /// string type as Id, and three text fields.
        /// </summary>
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
        /// <summary>
        /// Unlike the Alyc operation DTO, CuentaId is nullable here, and Coeficiente below is a
        /// non-nullable double.
        /// </summary>
        public long? CuentaId { get; set; }
        public long? ProductoId { get; set; }
        public long? OficialCuentaUserId { get; set; }
        public long MonedaOperacionId { get; set; }
        public decimal MontoMonedaOperacion { get; set; }
        public decimal MontoMonedaLocal { get; set; }
        public double Coeficiente { get; set; }
        public int EmpresaTransaccionId { get; set; }
        public int? SucursalTransaccionId { get; set; }
        public string CodigoSwift { get; set; }
        /// <summary>
        /// Counterpart bank, account and person details are plain strings, with no linked objects
        /// or ids behind them.
        /// </summary>
        public string OtroBanco { get; set; }
        public string OtroCuenta { get; set; }
        public string OtroIdPersona { get; set; }
        public string OtroTipoIdPersona { get; set; }
        public string OtroNombrePersona { get; set; }

        /// <summary>
        /// Same rule fields as the Alyc DTO: an identifier string and three separate flags.
        /// </summary>
        public string BusinessRulesIdentfier { get; set; }
        public bool SkipBusinessRules0 { get; set; }
        public bool BusinessRules0 { get; set; }
        public bool BusinessRules1 { get; set; }
    }
}

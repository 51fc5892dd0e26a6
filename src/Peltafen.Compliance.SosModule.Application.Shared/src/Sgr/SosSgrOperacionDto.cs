/*
 * Transfers one SGR operation, keyed by a string id with creation audit fields. It carries
 * expansion and accumulator data as strings, and ids for type, person, account, product, account
 * officer, currency, company and branch. It also holds amounts in operation and local currency and
 * business-rule flags. Unlike the PSP operation DTO it has no nested objects, so only raw ids
 * travel.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.SosModule.Sgr
{
    public class SosSgrOperacionDto : CreationAuditedEntityDto<string>
    {
        public bool EsManual { get; set; }
        public int Expansion { get; set; }
        public string ExpansionFromId { get; set; }
        public string ExpansionConfig { get; set; }
        public string AcumulatorInfo { get; set; }
        public string AlertConfigurations { get; set; }

        public string OperacionNro { get; set; }
        public long OperacionTipoId { get; set; }
        public System.DateTime FechaOperacion { get; set; }
        public System.DateTime FechaInformacion { get; set; }
        public long PersonId { get; set; }
        public long? CuentaId { get; set; }
        public long? ProductoId { get; set; }
        public long? OficialCuentaUserId { get; set; }

        public long MonedaOperacionId { get; set; }
        public decimal MontoMonedaOperacion { get; set; }
        public decimal MontoMonedaLocal { get; set; }
        /// <summary>
        /// Non-nullable here, so an unset value reads as 0.
        /// </summary>
        public double Coeficiente { get; set; }

        public int EmpresaTransaccionId { get; set; }
        public int? SucursalTransaccionId { get; set; }

        // Business rules
        public string BusinessRulesIdentfier { get; set; }
        public bool SkipBusinessRules0 { get; set; }
        public bool BusinessRules0 { get; set; }
        public bool BusinessRules1 { get; set; }
    }
}

/*
 * Transfers one PSP operation, keyed by a string id with creation audit fields. Nested descriptive
 * objects for type, person, account, product, currency, company and branch sit next to their raw
 * ids. It also carries expansion and accumulator data as plain strings, amounts in operation and
 * local currency, origin and destination transfer data, and business-rule flags.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Psp
{
    public class SosPspOperacionDto : CreationAuditedEntityDto<string>
    {
        /// <summary>
        /// The nested objects and their matching id properties are set independently, and nothing
        /// here checks that OperacionTipo agrees with OperacionTipoId or that any other pair
        /// agrees.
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
        public System.DateTime FechaOperacion { get; set; }
        public System.DateTime FechaInformacion { get; set; }
        public long PersonId { get; set; }
        public long? CuentaId { get; set; }
        public long? ProductoId { get; set; }
        /// <summary>
        /// These three ids have no nested object in this DTO.
        /// </summary>
        public long? ModalidadPagoId { get; set; }
        public long? CanalOperacionId { get; set; }
        public long? ActividadPersonaId { get; set; }

        public long MonedaOperacionId { get; set; }
        public decimal MontoMonedaOperacion { get; set; }
        public decimal MontoMonedaLocal { get; set; }
        /// <summary>
        /// Nullable here, unlike the non-nullable Coeficiente of the SGR operation DTO.
        /// </summary>
        public double? Coeficiente { get; set; }

        /// <summary>
        /// The company and branch ids are int, while the other ids are long.
        /// </summary>
        public int EmpresaTransaccionId { get; set; }
        public int? SucursalTransaccionId { get; set; }

        public string TarjetaNro { get; set; }
        public long? PaisOrigenId { get; set; }
        public long? PaisDestinoId { get; set; }
        public string IdTributariaOrigen { get; set; }
        public string IdTributariaDestino { get; set; }
        public string CbuOrigen { get; set; }
        public string CbuDestino { get; set; }
        public long? TipoCbuOrigenId { get; set; }
        public long? TipoCbuDestinoId { get; set; }

        // Business rules
        public string BusinessRulesIdentfier { get; set; }
        public bool SkipBusinessRules0 { get; set; }
        public bool BusinessRules0 { get; set; }
        public bool BusinessRules1 { get; set; }
    }
}

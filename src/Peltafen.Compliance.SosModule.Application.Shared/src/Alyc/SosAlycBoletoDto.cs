/*
 * Boleto data with full audit fields: related company, account, product and agent objects next to
 * their ids, decimal amounts, a quantity, several dates and instrument codes.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Alyc
{
    public class SosAlycBoletoDto : FullAuditedEntityDto<long>
    {
        /// <summary>
        /// The four related objects are declared nullable while their id fields below are
        /// non-nullable value types, so the ids always hold a value even when an object is absent.
        /// </summary>
        public EmpresaDto? Empresa { get; set; }
        public SosCuentaDto? Cuenta { get; set; }
        public DescriptiveDto? Producto { get; set; }
        public UserListDto? AgenteUser { get; set; }

        public string CodigoBoleto { get; set; }
        public DateTime FechaInformacion { get; set; }
        public int EmpresaId { get; set; }
        public long CuentaId { get; set; }
        public long ProductoId { get; set; }
        public long AgenteUserId { get; set; }
        public decimal Bruto { get; set; }
        public decimal Neto { get; set; }
        public decimal Precio { get; set; }
        public int Cantidad { get; set; }
        public DateTime FechaConcertacion { get; set; }
        public DateTime FechaLiquidacion { get; set; }
        /// <summary>
        /// These two amounts and the three whole-number percentages are nullable, unlike Bruto,
        /// Neto and Precio, so a missing value stays distinct from zero.
        /// </summary>
        public decimal? ImporteDerechoBolsa { get; set; }
        public decimal? ImporteDerechoMercado { get; set; }
        public int? PorcentajeArancel { get; set; }
        public int? PorcentajeDerechoBolsa { get; set; }
        public int? PorcentajeDerechoMercado { get; set; }
        public string InstrumentoAbrev { get; set; }
        public string InstrumentoCodigo { get; set; }
        public bool AlPortador { get; set; }
        public bool NominativoEndosable { get; set; }
    }
}

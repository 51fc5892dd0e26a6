/*
 * Shows one exchange quote for a currency and quote type on a date, with tenant, creation audit
 * fields and ABP's ISoftDelete flag. The nested currency and quote type DTOs pair with their ids.
 */
using System;
using Abp.Domain.Entities;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosCotizacionDto : Abp.Application.Services.Dto.CreationAuditedEntityDto<long>, ISoftDelete
    {
        public SosMonedaDto Moneda { get; set; }

        public DescriptiveDto TipoCotizacion { get; set; }

        public long MonedaId { get; set; }

        public long TipoCotizacionId { get; set; }

        public DateTime FechaCotizacion { get; set; }

        /// <summary>
        /// A double, unlike the decimal amounts, so combining them needs a cast.
        /// </summary>
        public double Coeficiente { get; set; }

        public int TenantId { get; set; }

        public bool IsDeleted { get; set; }
    }
}

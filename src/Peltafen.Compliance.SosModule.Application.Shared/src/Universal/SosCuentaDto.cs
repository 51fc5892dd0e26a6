/*
 * Transfers an account with full audit fields and a long id. Nested account type and company
 * objects sit beside their ids, along with an optional opening date, overdraft limit, profile
 * amounts and last activity.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosCuentaDto : FullAuditedEntityDto<long>
    {
        public DescriptiveDto TipoCuenta { get; set; }
        public EmpresaDto Empresa { get; set; }

        public string NumeroCuenta { get; set; }
        public long TipoCuentaId { get; set; }
        public int EmpresaId { get; set; }
        public string Nombre { get; set; }
        public System.DateTime? FechaApertura { get; set; }
        public decimal? LimiteDescubierto { get; set; }
        public decimal? PerfilTransaccional { get; set; }
        public decimal? PerfilDocumental { get; set; }
        public System.DateTime? LastActivity { get; set; }
    }
}

/*
 * Bundles one execution with the effectiveness choices, as name/value pairs, that a form needs to
 * edit it.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoControlEjecucionEditDto
    {
        public RoControlEjecucionDto Ejecucion { get; set; }
        public NameValueDto[] Efectividades { get; set; }
    }
}

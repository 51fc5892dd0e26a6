/*
 * Returns one page of PSP list rows, together with descriptive items for operation types and
 * products despite the Ids names.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Psp
{
    public class SosPspOperacionListOutput
    {
        public PagedResultDto<SosPspOperacionListView> Operations { get; set; }
        public DescriptiveDto[] OperacionTipoIds { get; set; }
        public DescriptiveDto[] ProductoIds { get; set; }
    }
}

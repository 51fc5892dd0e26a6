/*
 * Returns one page of operation rows together with descriptive entries for operation types and
 * products. Despite their names, the two arrays hold DescriptiveDto items, not raw ids.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Cva
{
    public class SosCvaOperacionListOutput
    {
        public PagedResultDto<SosCvaOperacionListView> Operations { get; set; }

        public DescriptiveDto[] OperacionTipoIds { get; set; }

        public DescriptiveDto[] ProductoIds { get; set; }
    }
}

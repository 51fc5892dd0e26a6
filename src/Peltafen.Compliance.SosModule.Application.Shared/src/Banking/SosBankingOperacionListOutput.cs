/*
 * One page of banking operation rows plus DescriptiveDto arrays named OperacionTipoIds and
 * ProductoIds, like the filter arrays of the input.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Banking
{
    public class SosBankingOperacionListOutput
    {
        public PagedResultDto<SosBankingOperacionListView> Operations { get; set; }
        public DescriptiveDto[] OperacionTipoIds { get; set; }
        public DescriptiveDto[] ProductoIds { get; set; }
    }
}

/*
 * One page of operation rows plus two DescriptiveDto arrays named like the id filter arrays of the
 * input.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Alyc
{
    public class SosAlycOperacionListOutput
    {
        public PagedResultDto<SosAlycOperacionListView> Operations { get; set; }
        public DescriptiveDto[] OperacionTipoIds { get; set; }
        public DescriptiveDto[] ProductoIds { get; set; }
    }
}

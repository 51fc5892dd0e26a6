using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// A page of evaluations, with every creator and evaluator of the tenant for the filters.
    /// </summary>
    public class EvaluationListOutput
    {
        public long[] CreatedByIds { get; set; }

        public long[] EvaluatedByIds { get; set; }

        public PagedResultDto<EvaluationDto> Evaluations { get; set; }
    }
}

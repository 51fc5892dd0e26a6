using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// A page of evaluations with matches, with the source kinds, creators and evaluators the
    /// filters can offer.
    /// </summary>
    public class EvaluationBySourceKindListOutput
    {
        public int[] SourceKindIds { get; set; }

        public long[] CreatedByIds { get; set; }

        public long[] EvaluatedByIds { get; set; }

        public PagedResultDto<EvaluationDto> Evaluations { get; set; }
    }
}

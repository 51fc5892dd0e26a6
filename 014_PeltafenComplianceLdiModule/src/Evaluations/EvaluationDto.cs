using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// An evaluation as shown to the user; PrevEvaluationId links it to the previous evaluation of
    /// the same subject.
    /// </summary>
    public class EvaluationDto : EntityDto<long>
    {
        public long? PrevEvaluationId { get; set; }
    }
}

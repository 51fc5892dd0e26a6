using Abp.Application.Services.Dto;
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// A stored match of an evaluation, with the hit read back from its stored response document.
    /// </summary>
    public class EvaluationMatchDto : EntityDto<long>
    {
        public long EvaluationId { get; set; }

        public EvaluationResultType EvaluationResult { get; set; }

        public int Score { get; set; }

        public bool IsDocumentMatch { get; set; }

        public int SourceId { get; set; }

        public int SourceKindId { get; set; }

        public string Name { get; set; }

        public string Document { get; set; }

        public string IdTributaria { get; set; }

        public string[] Labels { get; set; }

        public Hit Hit { get; set; }

        public HostSourceDto Source { get; set; }

        public HostSourceKindDto SourceKind { get; set; }
    }
}

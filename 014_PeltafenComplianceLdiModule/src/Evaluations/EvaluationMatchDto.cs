using Abp.Application.Services.Dto;
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// A stored match of an evaluation, with the hit read back from its stored response document.
    /// </summary>
    public class EvaluationMatchDto : EntityDto<long>
    {
        public string[] Labels { get; set; }

        public Hit Hit { get; set; }
    }
}

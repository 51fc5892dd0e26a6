/*
 * A source match sent with an evaluation: the search hit, its labels and the user's verdict, under
 * a long Id.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Search
{
    public class OnLineEvaluationInputMatch : EntityDto<long>
    {
        public Hit Hit { get; set; }

        public string[] Labels { get; set; }

        public EvaluationResultType Evaluation { get; set; }
    }
}

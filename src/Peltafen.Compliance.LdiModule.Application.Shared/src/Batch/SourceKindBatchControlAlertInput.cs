/*
 * Pairs an alert id with the online evaluation input used to treat it.
 */
using Peltafen.Compliance.LdiModule.Search;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class SourceKindBatchControlAlertInput
    {
        public string AlertId { get; set; }

        public OnLineEvaluationInput Evaluation { get; set; }
    }
}

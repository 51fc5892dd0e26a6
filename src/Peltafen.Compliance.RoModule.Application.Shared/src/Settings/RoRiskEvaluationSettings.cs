/*
 * Risk evaluation settings: a default workflow id, the evaluation matrix size held as a string,
 * and a flag paired with that size.
 */
using Abp.Configuration;

namespace Peltafen.Compliance.RoModule.Settings
{
    public class RoRiskEvaluationSettings
    {
        public string DefaultRiskEvaluationWorkflowId { get; set; }
        public string EvaluationMatrizSize { get; set; }
        public bool EvaluationMatrizSizeDisabled { get; set; }
    }
}

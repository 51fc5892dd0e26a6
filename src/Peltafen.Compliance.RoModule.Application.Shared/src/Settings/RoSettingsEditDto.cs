/*
 * Settings form payload that combines control execution and risk evaluation settings with the
 * workflow definitions offered for their default ids.
 */
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.RoModule.Settings
{
    public class RoSettingsEditDto
    {
        public RoControlEjecucionSettings ControlEjecucionSettings { get; set; }
        public RoRiskEvaluationSettings RiskEvaluationSettings { get; set; }
        public WorkflowDefinitionDto[] Workflows { get; set; }
    }
}

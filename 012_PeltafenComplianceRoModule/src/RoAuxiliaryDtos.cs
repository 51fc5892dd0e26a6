using Abp.Application.Services.Dto;
using Peltafen.Compliance.Domains.Workflows.Bpmn;
using Abp.Auditing;
using Peltafen.Compliance.Domains.Workflows.Bpmn.Dtos;
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// Direction of change of a node's risk level.
    /// </summary>
    public enum RoRiskMapNodeTendency
    {
        Down,
        Stable,
        Up,
    }

    /// <summary>
    /// Enum values are numbered by position, so reordering members changes stored values.
    /// </summary>
    public enum RoControlEjecucionState
    {
        Idle,

        Executing,

        Mitigating,
    }

    /// <summary>
    /// Mirrors RoControlEjecucionState, with Evaluating in place of Executing.
    /// </summary>
    public enum RoRiskEvaluationState
    {
        Idle,

        Evaluating,

        Mitigating,
    }
}

/*
 * Defines three state enums whose later members are aliases. Each alias is set to an earlier
 * member, so both names share one integer value.
 */
using Abp.Application.Services.Dto;
using Abp.Auditing;
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// Down is 0, Stable 1 and Up 2, so Disminuye == Down evaluates to true.
    /// </summary>
    public enum RoRiskMapNodeTendency
    {
        Down,
        Stable,
        Up,
        Disminuye = Down,
        Igual = Stable,
        Aumenta = Up,
    }

    public enum RoControlEjecucionState
    {
        Idle,

        Executing,

        Mitigating,

        NotRunning = Idle,

        Running = Executing,

        EnPlan = Mitigating,
    }

    public enum RoRiskEvaluationState
    {
        Idle,

        Evaluating,

        Mitigating,

        /// <summary>
        /// NotRunning and NoEvaluado both equal Idle (0), so a stored 0 matches all three names.
        /// </summary>
        NotRunning = Idle,

        NoEvaluado = Idle,

        Running = Evaluating,

        EnPlan = Mitigating,
    }
}

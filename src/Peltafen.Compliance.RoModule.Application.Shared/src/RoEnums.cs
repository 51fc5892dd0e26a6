/*
 * Defines the module's enums for node kind and state, action-plan target type, effectiveness,
 * mitigation strategy and plan effectiveness. Several enums pair English and Spanish names by
 * aliasing, where an alias takes an earlier member's value. ToString on an aliased value returns
 * one of its names, not necessarily the first one declared.
 */
namespace Peltafen.Compliance.RoModule
{
    public enum RoRiskMapNodeKind
    {
        Map,

        Risk,

        BusinessUnit = Map,

        RiskCategory = Risk,
    }

    public enum RoRiskMapNodeState
    {
        Normal,

        Recalculating,

        Created = Normal,
    }

    /// <summary>
    /// ControlEjecucion is 0 and RiskEvaluation is 1; the four aliases only map onto these two
    /// values.
    /// </summary>
    public enum RoPlanDeAccionTargetType
    {
        ControlEjecucion,

        RiskEvaluation,

        Control = ControlEjecucion,

        RoControlEjecucion = ControlEjecucion,

        RiskMapEvaluation = RiskEvaluation,

        RoRiskMapEvaluation = RiskEvaluation,
    }

    public enum RoEfectividad
    {
        SinEspecificar,

        Efectivo,

        MedianamenteEfectivo,

        PocoEfectivo,

        Inefectivo = SinEspecificar,
    }

    public enum RoRiskMitigationStrategy
    {
        Unspecified,

        Assume,

        Mitigate,

        Transfer,
    }

    public enum RoPlanDeAccionEfectividad
    {
        NotVerified,

        Efective,

        EfectiveWithDetails,
    }
}

namespace Peltafen.Compliance.Alerts
{
    /// <summary>
    /// NotSpecified is 0, so an alert whose qualification was never set reads as NotSpecified
    /// rather than Normal.
    /// </summary>
    public enum AlertQualification
    {
        NotSpecified,
        Normal,
        Suspicious,
        Unusual
    }

    /// <summary>
    /// Log kinds are plain strings, so stored entries match on these values, not on the member
    /// names.
    /// </summary>
    public static class AlertSystemLogKinds
    {
        public const string Failure = "Failure";
        public const string Informative = "Informative";
        public const string OpiniomChanged = "OpinionChanged";
        public const string QualificationChanged = "QualificationChanged";
    }
    /// <summary>
    /// All is 0 and the default, so an unset filter applies no treatment-state restriction.
    /// </summary>
    public enum AlertTreatmentStateFilter
    {
        All,           // Sin filtro (Todas)
        Forced,        // Tratamiento Forzado (IsForceFinalize)
        Pending,       // Tratamiento Pendiente
        Treated,       // Tratamiento Completo
        WithMissingWorkflow,  // Falta por Configurar Regla
        Noncompliance, // Con Incumplimiento
        NoncomplianceAlert // Con Incumplimiento que la alerta continue
    }
}

namespace Peltafen.Compliance.People.DueDilligence
{
    /// <summary>
    /// State of a supplier due dilligence process. The second names are those the process
    /// service uses for the same states.
    /// </summary>
    public enum DueDilligenceProcessState
    {
        None = 0,
        Empty = None,
        InformationRequested = 1,
        WaitingExternalInfo = InformationRequested,
        Connected = InformationRequested,
        InformationRequestCompleted = 2,
        InformationCompleted = InformationRequestCompleted,
        EvaluationInProgress = 3,
        InternalAnalysis = EvaluationInProgress,
        Approved = 4,
        PassedAssessment = Approved,
        Rejected = 5,
        FailedAssessment = Rejected
    }
}

namespace Peltafen.Compliance.LdiModule.Batch
{
    /// <summary>
    /// Values are implicit from 0, so inserting a member renumbers every member after it.
    /// </summary>
    public enum ControlState
    {
        Evaluated,
        SkippedInvalidTerms,
        SkippedManualNegative,
        SkippedNotModified,
        SkippedSourcesNotModified,
        SkippedProcessError,

        // Other names the batch job uses for the same states.
        SkippedPersonNotModified = SkippedNotModified,
        SkippedClientNotModified = SkippedNotModified
    }
}

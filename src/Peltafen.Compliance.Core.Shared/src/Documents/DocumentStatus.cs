namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// Status of a user's document (and of a Pyc chapter read by a user).
    /// </summary>
    public enum DocumentStatus
    {
        Published = 0,
        Successfull = 1,
        Expired = 2,
        notStarted = 3,
        inProgress = 4,
        finalized = 5
    }
}

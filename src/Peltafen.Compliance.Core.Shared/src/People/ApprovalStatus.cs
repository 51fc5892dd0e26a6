namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Approval state of a request (a customer's credit: pending after each credit change).
    /// </summary>
    public enum ApprovalStatus : byte
    {
        Pending = 1
    }
}

namespace Peltafen.Compliance.People.Suppliers
{
    /// <summary>
    /// Result of a supplier's due dilligence process.
    /// </summary>
    public enum DueDilligenceProcessResult
    {
        PendingConfirmation = 0,
        Approved = 1,
        Passed = Approved,
        Rejected = 2,
        Failed = Rejected
    }
}

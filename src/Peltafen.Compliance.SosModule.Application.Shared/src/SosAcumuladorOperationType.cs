namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// How an operation type adds to an accumulator: Outgoing operations are negated in the
    /// accumulated total, Incoming ones add as they are.
    /// </summary>
    public enum SosAcumuladorOperationType
    {
        Incoming = 0,
        Outgoing = 1
    }
}

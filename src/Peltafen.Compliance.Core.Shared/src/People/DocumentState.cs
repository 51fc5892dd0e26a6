namespace Peltafen.Compliance.People
{
    /// <summary>
    /// State of a customer or supplier document. The Spanish names are those the supplier
    /// report uses for the same states.
    /// </summary>
    public enum DocumentState
    {
        Missing = 0,
        NoPresentado = Missing,
        Present = 1,
        Presentado = Present,
        Pending = Present,
        Accepted = 2,
        Validado = Accepted,
        Rejected = 3,
        Rechazado = Rejected,
        Expired = 4
    }
}

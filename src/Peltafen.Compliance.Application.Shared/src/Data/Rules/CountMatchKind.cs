namespace Peltafen.Compliance.Data.Rules
{
    /// <summary>
    /// How a rule's matched row count fires it: any row, no row, or a count compared with the
    /// rule's CountMatchingValue.
    /// </summary>
    public enum CountMatchKind
    {
        Any = 0,
        None = 1,
        Count = 2
    }
}

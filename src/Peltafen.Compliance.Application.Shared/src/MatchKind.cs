namespace Peltafen.Compliance
{
    /// <summary>
    /// How a set of conditions matches: all of them, or any (some) of them.
    /// </summary>
    public enum MatchKind
    {
        All = 0,
        Any = 1,
        Some = Any
    }
}

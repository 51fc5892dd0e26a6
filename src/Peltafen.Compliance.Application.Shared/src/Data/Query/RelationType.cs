namespace Peltafen.Compliance.Data.Query
{
    public enum RelationType
    {
        /// <summary>
        /// Inner is zero, so an unset relation reads as Inner.
        /// </summary>
        Inner,
        Left,
        Right,

        // Other names the callers use for the same joins.
        Default = Inner,
        INNER = Inner,
        InnerJoin = Inner,
        inner = Inner,
        LeftJoin = Left,
        left = Left,
        LeftOuter = Left,

        // Relations of their own (no join above means them).
        Range = 100,
        One = 101
    }
}

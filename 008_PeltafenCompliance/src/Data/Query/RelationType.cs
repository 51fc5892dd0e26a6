namespace Peltafen.Compliance.Data.Query
{
    public enum RelationType
    {
        /// <summary>
        /// Inner is zero, so an unset relation reads as Inner.
        /// </summary>
        Inner,
        Left,
        Right
    }
}

namespace Peltafen.Compliance.RoModule.Operational
{
    /// <summary>
    /// Which pending tasks a list shows: all, or only those past their planned end date.
    /// </summary>
    public enum PendingElementFilterOptions
    {
        All,

        Late,
    }
}

namespace Peltafen.Compliance.Data.DynamicForms
{
    /// <summary>
    /// Condition Type for the dynamic forms
    /// </summary>
    public enum ConditionType
    {
        /// <summary>
        /// HasValue is zero and so the default of an unset condition.
        /// </summary>
        HasValue,
        HasNoValue,
        HasSpecifiedValueOrValues
    }
}

namespace Peltafen.Compliance.Data.Rules
{
    public enum RuleComparisonOperator
    {
        /// <summary>
        /// Values are implicit, so inserting a member shifts every later value and breaks stored
        /// integers.
        /// </summary>
        Equal,
        GreaterThan,
        GreaterThanOrEqual,
        In,
        LessThan,
        LessThanOrEqual,
        Like,
        NotEqual,
        NotIn,
        NotLike,

        // Other names the callers use for the same operators (aliases, so no value shifts).
        EqualTo = Equal,
        GreaterThanOrEqualTo = GreaterThanOrEqual,
        LessThanOrEqualTo = LessThanOrEqual,
        NotEqualTo = NotEqual,
        DifferentFrom = NotEqual
    }
}

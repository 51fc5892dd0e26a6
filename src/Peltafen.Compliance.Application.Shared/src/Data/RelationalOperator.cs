namespace Peltafen.Compliance.Data
{
    public enum RelationalOperator
    {
        /// <summary>
        /// None is zero, so it is the value of an unset field.
        /// </summary>
        None,
        And,
        Or,

        // Another name the callers use for None.
        LogicalNone = None,
        NONE = None,
        none = None,
        NotApplicable = None,
        AND = And,
        AndAlso = And,
        and = And,
        OrElse = Or
    }
}

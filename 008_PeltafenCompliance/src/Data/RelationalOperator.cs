namespace Peltafen.Compliance.Data
{
    public enum RelationalOperator
    {
        /// <summary>
        /// None is zero, so it is the value of an unset field.
        /// </summary>
        None,
        And,
        Or
    }
}

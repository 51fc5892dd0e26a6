namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents the T-SQL TOP query modifier.
    /// </summary>
    public class TopModifier : Modifier
    {
        /// <summary>
        /// Defaults to 1, the TOP row count.
        /// </summary>
        public TopModifier(int expression = 1)
        {
            Expression = expression;
        }

        /// <summary>
        /// Gets or sets the modifier expression.
        /// </summary>
        public int Expression { get; set; }
    }
}

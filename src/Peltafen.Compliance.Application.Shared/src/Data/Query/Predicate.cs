namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents the base for query predicates.
    /// </summary>
    public abstract class Predicate
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Predicate" /> class.
        /// </summary>
        protected Predicate(RelationalOperator relation, bool useParenthesis)
        {
            // Subclasses decide the defaults; value-style predicates pass false for parentheses,
            // and SearchCondition always passes true.
            Relation = relation;
            UseParenthesis = useParenthesis;
        }

        /// <summary>
        /// Gets or sets the relational operator.
        /// </summary>
        public RelationalOperator Relation { get; set; }

        /// <summary>
        /// Gets or sets a boolean value indicating whether the predicate must be enclosed in parenthesis or not.
        /// </summary>
        public bool UseParenthesis { get; set; }
    }
}

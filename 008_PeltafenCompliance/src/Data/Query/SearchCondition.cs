using System.Collections.Generic;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a search condition.
    /// </summary>
    public class SearchCondition : Predicate
    {
        /// <summary>
        /// Gets the predicates.
        /// </summary>
        public List<Predicate> Predicates => _predicates;

        /// <summary>
        /// Replaced in the constructor when predicates are given, so callers always receive a
        /// non-null list.
        /// </summary>
        private readonly List<Predicate> _predicates = new List<Predicate>(16);

        public SearchCondition()
            : base(RelationalOperator.None, true)
        {
        }

        public SearchCondition(params Predicate[] predicates)
            : this(RelationalOperator.None, predicates)
        {
        }

        /// <summary>
        /// Search conditions are always parenthesised, whatever the relation.
        /// </summary>
        public SearchCondition(RelationalOperator relation, params Predicate[] predicates)
            : base(relation, true)
        {
            if (predicates != null && predicates.Length != 0)
            {
                // The array is copied, so later changes to it do not affect this condition.
                _predicates = new List<Predicate>(predicates);
            }
        }
    }
}

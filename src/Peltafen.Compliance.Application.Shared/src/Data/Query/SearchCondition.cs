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

        /// <summary>
        /// A condition given as SQL text that names the person as @PersonId; it is ANDed with the
        /// conditions before it.
        /// </summary>
        public SearchCondition(long personId, string sql)
            : base(RelationalOperator.And, true)
        {
            var predicate = new SqlTextPredicate(RelationalOperator.None, sql, false);
            predicate.Parameters["@PersonId"] = (DataType.BigInt, personId);
            _predicates.Add(predicate);
        }
    }
}

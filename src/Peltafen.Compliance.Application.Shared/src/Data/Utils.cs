/*
 * Provides an extension method that maps a rule comparison operator to the query comparison
 * operator of the same name. Ten named cases map one to one.
 */
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.DynamicForms.Configuration;
using Peltafen.Compliance.Data.InfoServices;

namespace Peltafen.Compliance.Data
{
    public static class Utils
    {
        #region rules ComparisonOperator

        /// <summary>
        /// A plain switch with no lookup table, so its result depends only on the value passed in.
        /// </summary>
        public static ComparisonOperator ToComparisonOperator(this RuleComparisonOperator op)
        {
            switch (op)
            {
                case RuleComparisonOperator.Equal:
                    return ComparisonOperator.Equal;

                case RuleComparisonOperator.GreaterThan:
                    return ComparisonOperator.GreaterThan;

                case RuleComparisonOperator.GreaterThanOrEqual:
                    return ComparisonOperator.GreaterThanOrEqual;

                case RuleComparisonOperator.In:
                    return ComparisonOperator.In;

                case RuleComparisonOperator.LessThan:
                    return ComparisonOperator.LessThan;

                case RuleComparisonOperator.LessThanOrEqual:
                    return ComparisonOperator.LessThanOrEqual;

                case RuleComparisonOperator.Like:
                    return ComparisonOperator.Like;

                case RuleComparisonOperator.NotEqual:
                    return ComparisonOperator.NotEqual;

                case RuleComparisonOperator.NotIn:
                    return ComparisonOperator.NotIn;

                case RuleComparisonOperator.NotLike:
                    return ComparisonOperator.NotLike;

                // Any other value, including numbers outside the defined members, yields Equal
                // instead of throwing. A RuleComparisonOperator member with no case here therefore
                // compares for equality.
                default:
                    return ComparisonOperator.Equal;
            }
        }

        #endregion rules ComparisonOperator
    }
}

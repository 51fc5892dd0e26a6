using System;
using Peltafen.Compliance.Data.Query;

namespace Peltafen.Compliance.Data.Rules
{
    /// <summary>
    /// A rule combines predicates, predicate groups and a count condition against one data set of
    /// an info service.
    /// </summary>
    public class Rule
    {
        private RulePredicateCollection _predicates;
        private RulePredicateGroupCollection _predicateGroups;

        /// <summary>
        /// Gets or sets the info service name.
        /// </summary>
        public string InfoServiceName { get; set; }

        /// <summary>
        /// Gets or sets the data set name.
        /// </summary>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the data set display name.
        /// </summary>
        public string DataSetDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the count matching kind.
        /// </summary>
        public CountMatchKind CountMatching { get; set; }

        /// <summary>
        /// Gets or sets the count matching comparison operator.
        /// </summary>
        public RuleComparisonOperator CountMatchingComparison { get; set; }

        /// <summary>
        /// Gets or sets the count matching value.
        /// </summary>
        public int CountMatchingValue { get; set; }

        /// <summary>
        /// Gets the Predicates.
        /// </summary>
        public RulePredicateCollection Predicates
        {
            get
            {
                // Created lazily so callers can add items without a null check; setting null makes
                // the next get build an empty collection.
                if (_predicates == null)
                    _predicates = new RulePredicateCollection();
                return _predicates;
            }
            set { _predicates = value; }
        }

        /// <summary>
        /// Gets the Predicate Group.
        /// </summary>
        public RulePredicateGroupCollection PrediateGroups
        {
            get
            {
                // Same lazy creation as Predicates.
                if (_predicateGroups == null)
                    _predicateGroups = new RulePredicateGroupCollection();
                return _predicateGroups;
            }
            set { _predicateGroups = value; }
        }
    }
}

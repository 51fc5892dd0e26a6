/*
 * Groups rules with a MatchKind setting. The Rules getter creates an empty collection whenever the
 * field is null, including after null is assigned.
 */
namespace Peltafen.Compliance.Data.Rules
{
    public class RuleSet
    {
        private RuleCollection _rules;

        public MatchKind RuleMatching { get; set; }

        /// <summary>
        /// Gets the Rules.
        /// </summary>
        public RuleCollection Rules
        {
            get
            {
                if (_rules == null)
                    _rules = new RuleCollection();

                return _rules;
            }

            set { _rules = value; }
        }
    }
}

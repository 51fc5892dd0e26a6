/*
 * A plain Collection of RulePredicate items with no added behavior.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data.Rules
{
    public class RulePredicateCollection : Collection<RulePredicate>
    {
    }
}

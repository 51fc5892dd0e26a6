/*
 * A plain Collection of RulePredicateGroup items with no added behavior.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data.Rules
{
    public class RulePredicateGroupCollection : Collection<RulePredicateGroup>
    {
    }
}

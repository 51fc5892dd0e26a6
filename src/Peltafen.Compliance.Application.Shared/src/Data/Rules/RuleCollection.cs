/*
 * A plain Collection of Rule items with no added behavior.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data.Rules
{
    public class RuleCollection : Collection<Rule>
    {
    }
}

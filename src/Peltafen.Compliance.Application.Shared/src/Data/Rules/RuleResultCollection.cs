/*
 * A plain Collection of RuleResult items with no added behavior.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data.Rules
{
    public class RuleResultCollection : Collection<RuleResult>
    {
    }
}

/*
 * Tab conditions with a MatchKind. Conditions is created empty on first read, so reads never
 * return null.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.DynamicForms.Configuration
{
    public class DynFormTabConditioning
    {
        private List<DynFormTabCondition> _conditions;

        public MatchKind Matching { get; set; }

        public List<DynFormTabCondition> Conditions
        {
            get { return _conditions ?? (_conditions = new List<DynFormTabCondition>()); }
            set { _conditions = value; }
        }
    }
}

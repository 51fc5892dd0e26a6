/*
 * Groups the enabling conditions of a control with a MatchKind value.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.DynamicForms.Configuration
{
    public class DynFormControlEnabledConditioning
    {
        private List<DynFormControlEnabledCondition> _conditions;

        public MatchKind Matching { get; set; }

        public List<DynFormControlEnabledCondition> Conditions
        {
            get
            {
                // Created empty on first read, so callers can add conditions without a null check.
                return _conditions ?? (_conditions = new List<DynFormControlEnabledCondition>());
            }
            set { _conditions = value; }
        }

    }
}

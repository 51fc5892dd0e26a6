using Peltafen.Compliance.Data.Rules;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// Wrapper whose Rules property is created on first read.
    /// </summary>
    public class SosAlertOriginInformation
    {
        private RuleResultCollection _rules;
        public RuleResultCollection Rules
        {
            get
            {
                // The getter never returns null; even after null is assigned, the next read
                // creates a new empty collection.
                _rules ??= new RuleResultCollection();
                return _rules;
            }
            set
            {
                _rules = value;
            }
        }
    }
}

/*
 * Bundles an opinion, origin operations and section data with a rule result collection that is
 * created on first read.
 */
using Peltafen.Compliance.Data.Rules;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class SosAlertOriginInformation
    {
        public SosAlertOriginInformation()
        {
        }

        /// <summary>
        /// Sets the three plain values; Rules is left to its lazy getter.
        /// </summary>
        public SosAlertOriginInformation(string opinion, SosAlertStartWorkflowOriginOperationDto[] originOperations, string alertSectionData)
        {
            Opinion = opinion;
            OriginOperations = originOperations;
            AlertSectionData = alertSectionData;
        }

        public string Opinion { get; set; }
        public SosAlertStartWorkflowOriginOperationDto[] OriginOperations { get; set; }
        public string AlertSectionData { get; set; }

        private RuleResultCollection _rules;
        public RuleResultCollection Rules
        {
            get
            {
                // Creating on first read means Rules never returns null, even after null was
                // assigned through the setter.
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

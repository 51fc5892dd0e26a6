/*
 * Configuration of one dynamic form field: its control type, name, label, options, required flag,
 * numeric limits, decimal digits and enabling conditions.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.DynamicForms.Configuration
{
    public class DynFormControl
    {
        private List<DynFormOption> _options;

        public ControlType Type { get; set; }

        /// <summary>
        /// DynFormDataJsonConverter matches stored JSON keys against this Name.
        /// </summary>
        public string Name { get; set; }

        public string Label { get; set; }

        public List<DynFormOption> Options
        {
            get
            {
                _options = _options ?? new List<DynFormOption>();
                return _options;
            }
            set { _options = value; }
        }

        public bool Required { get; set; }

        public decimal? MinValue { get; set; }

        public decimal? MaxValue { get; set; }

        /// <summary>
        /// FormExtensions.DataType treats a Numeric control as Decimal only when this value is
        /// above zero.
        /// </summary>
        public int? DecimalDigits { get; set; }

        public DynFormControlEnabledConditioning Conditioning { get; set; }
    }
}

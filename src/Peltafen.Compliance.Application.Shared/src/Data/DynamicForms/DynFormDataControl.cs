/*
 * One stored control value. DynFormDataJsonConverter reads and writes only the field that matches
 * Type, and the others keep their defaults.
 */
using System;

namespace Peltafen.Compliance.Data.DynamicForms
{
    public class DynFormDataControl
    {
        public ControlType Type { get; set; }

        public string ControlName { get; set; }

        public string TextValue { get; set; }

        public decimal? NumericValue { get; set; }

        public DateTime? DateValue { get; set; }

        public bool BooleanValue { get; set; }
    }
}

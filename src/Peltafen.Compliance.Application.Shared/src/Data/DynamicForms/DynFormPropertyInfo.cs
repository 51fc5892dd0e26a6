/*
 * Describes a property offered for tab conditions: its name, display name, data type and
 * name/value options.
 */
using System.Collections.Generic;
using Abp;

namespace Peltafen.Compliance.Data.DynamicForms
{
    public class DynFormPropertyInfo
    {
        private List<NameValue> _options;

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public DataType PropertyType { get; set; }

        public List<NameValue> Options
        {
            // Options is created empty on first read.
            get { return _options ?? (_options = new List<NameValue>()); }
            set { _options = value; }
        }
    }
}

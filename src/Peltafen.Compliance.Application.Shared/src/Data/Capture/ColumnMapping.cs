/*
 * Settings for one mapped column of an import: constant and default values, an input format, a
 * leading-zero trim flag and option mappings.
 */
namespace Peltafen.Compliance.Data.Capture
{
    public class ColumnMapping
    {
        private OptionMappingCollection _optionsMappings;

        public string ColumnName { get; set; }

        public string ConstantValue { get; set; }

        public string DefaultValue { get; set; }

        public string InputFormat { get; set; }

        public bool TrimLeadingZeros { get; set; }

        public OptionMappingCollection OptionsMappings
        {
            // Created empty on first read, so this property never returns null.
            get
            {
                if (_optionsMappings == null)
                {
                    _optionsMappings = new OptionMappingCollection();
                }

                return _optionsMappings;
            }

            set
            {
                _optionsMappings = value;
            }
        }
    }
}

/*
 * One tab condition that compares a typed property with Value using a ConditionType.
 */
namespace Peltafen.Compliance.Data.DynamicForms.Configuration
{
    public class DynFormTabCondition
    {
        public string PropertyName { get; set; }

        public DataType PropertyType { get; set; }

        public ConditionType ConditionType { get; set; }

        public string Value { get; set; }
    }
}

/*
 * One condition that compares another control's value with Value using a ConditionType.
 */
namespace Peltafen.Compliance.Data.DynamicForms.Configuration
{
    public class DynFormControlEnabledCondition
    {
        public string OtherControlName { get; set; }

        public ConditionType ConditionType { get; set; }

        public string Value { get; set; }
    }
}

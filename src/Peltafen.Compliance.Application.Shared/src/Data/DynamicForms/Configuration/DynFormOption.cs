/*
 * One selectable option of a control: a stored value, display text and an integer risk level.
 */
namespace Peltafen.Compliance.Data.DynamicForms.Configuration
{
    public class DynFormOption
    {
        public string Value { get; set; }

        public string Text { get; set; }

        public int RiskLevel { get; set; }
    }
}

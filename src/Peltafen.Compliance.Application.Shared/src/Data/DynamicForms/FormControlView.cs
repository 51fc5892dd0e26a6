/*
 * Label and value text of one control in a FormView.
 */
namespace Peltafen.Compliance.Data.DynamicForms
{
    public class FormControlView
    {
        public string Label { get; set; }

        public string Value { get; set; }
    }
}

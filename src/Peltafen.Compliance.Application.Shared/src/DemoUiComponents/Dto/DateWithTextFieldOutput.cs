/*
 * Extends the date output with a text value, inheriting its Date property.
 */
namespace Peltafen.Compliance.DemoUiComponents.Dto
{
    public class DateWithTextFieldOutput : DateFieldOutput
    {
        public string Text { get; set; }
    }
}

/*
 * Wraps a single string result in an output object.
 */
namespace Peltafen.Compliance.DemoUiComponents.Dto
{
    public class StringOutput
    {
        public string Output { get; set; }
    }
}

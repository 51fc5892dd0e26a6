/*
 * One choice for an input, pairing a Text with a Value; Input.Options holds an array of these.
 */
namespace Peltafen.Compliance.Agent.Configuration
{
    public class Option
    {
        public string Text { get; set; }
        public string Value { get; set; }
    }
}

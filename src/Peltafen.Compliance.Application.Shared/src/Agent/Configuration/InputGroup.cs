/*
 * Names a group of inputs, pairing a Name with a DisplayName.
 */
namespace Peltafen.Compliance.Agent.Configuration
{
    public class InputGroup
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}

/*
 * Holds the input groups and inputs that together describe one configuration form.
 */
namespace Peltafen.Compliance.Agent.Configuration
{
    public class ConfigurationOptions
    {
        public InputGroup[] Groups { get; set; }
        /// <summary>
        /// Inputs do not contain their group; each input names it through the string GroupName.
        /// </summary>
        public Input[] Inputs { get; set; }
    }
}

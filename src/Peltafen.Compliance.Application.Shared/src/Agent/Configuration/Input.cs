/*
 * Describes one configuration field: its name and texts, the kind of input, its group, whether it
 * is required, a default, and any fixed choices.
 */
namespace Peltafen.Compliance.Agent.Configuration
{
    public class Input
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Help { get; set; }

        public InputType Type { get; set; }

        public string GroupName { get; set; }
        public bool Required { get; set; }

        /// <summary>
        /// DefaultValue is a string for every InputType, so numeric or boolean defaults are held as
        /// text.
        /// </summary>
        public string DefaultValue { get; set; }
        public Option[] Options { get; set; }
    }
}

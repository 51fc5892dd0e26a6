/*
 * Holds the name and display name of one Igr map option; the parameterless constructor lets
 * serializers create it and then fill the setters.
 */
using System.ComponentModel;

namespace Peltafen.Compliance.RiskMatrix.Functions
{
    public class FunctionIgrMapOptionDescriptor
    {
        public FunctionIgrMapOptionDescriptor()
        {
        }

        public FunctionIgrMapOptionDescriptor(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}

/*
 * Describes one function parameter by name, display name and data type, plus the flags Required,
 * HasOptions and TriggersOptionsReload.
 */
using System.ComponentModel;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.RiskMatrix.Functions
{
    public class FunctionParameterDescriptor
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public DataType DataType { get; set; }
        public bool Required { get; set; }
        public bool HasOptions { get; set; }
        public bool TriggersOptionsReload { get; set; }
    }
}

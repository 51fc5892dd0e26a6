/*
 * Holds a named, typed parameter value stored as object, plus a collection type that groups such
 * parameters.
 */
using System.Collections.ObjectModel;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.RiskMatrix.Functions
{
    public class FunctionParameter
    {
        public string Name { get; set; }
        public DataType DataType { get; set; }
        public object Value { get; set; }
    }

    public class FunctionParameterCollection : Collection<FunctionParameter>
    {
    }
}

/*
 * Names a function and one of its parameters, along with name-value pairs for parameters; a null
 * Parameters reads back as an empty array.
 */
using Abp;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    public class GetParameterOptionsInput
    {
        private NameValue[] _parameters;

        public string FunctionName { get; set; }
        public string ParameterName { get; set; }
        public NameValue[] Parameters { get => _parameters ?? (_parameters = System.Array.Empty<NameValue>()); set => _parameters = value; }
    }
}

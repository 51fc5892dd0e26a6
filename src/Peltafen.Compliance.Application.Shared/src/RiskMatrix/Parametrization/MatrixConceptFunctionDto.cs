/*
 * Describes one function that concepts can use: its name, display text, description, parameter
 * descriptors and the IgrMapMode it applies.
 */
using Peltafen.Compliance.RiskMatrix.Functions;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    public class MatrixConceptFunctionDto
    {
        public string FunctionName { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public FunctionParameterDescriptor[] Parameters { get; set; }

        public IgrMapMode IgrMapMode { get; set; }
    }
}

/*
 * Bundles a matrix being edited with the available DataSets and Functions; both arrays read back
 * as empty rather than null, while Item has no such fallback.
 */
using Peltafen.Compliance.Data.InfoServices;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    public class MatrixConfigurationEditDto
    {
        private DataSet[] _dataSets;

        private MatrixConceptFunctionDto[] _functions;

        public MatrixConfigurationEditInput Item { get; set; }
        public DataSet[] DataSets { get => _dataSets ?? (_dataSets = System.Array.Empty<DataSet>()); set => _dataSets = value; }
        public MatrixConceptFunctionDto[] Functions { get => _functions ?? (_functions = System.Array.Empty<MatrixConceptFunctionDto>()); set => _functions = value; }
    }
}

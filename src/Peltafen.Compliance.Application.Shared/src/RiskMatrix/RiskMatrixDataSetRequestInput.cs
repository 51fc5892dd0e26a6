using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.RiskMatrix
{
    /// <summary>
    /// Asks for the data sets a matrix of the given target entity can use.
    /// </summary>
    public class RiskMatrixDataSetRequestInput
    {
        public MatrixTargetEntity TargetEntity { get; set; }
    }
}

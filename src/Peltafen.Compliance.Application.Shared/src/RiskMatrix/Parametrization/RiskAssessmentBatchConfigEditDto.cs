/*
 * Bundles a batch configuration being edited with the matrixes and segments available to it; both
 * arrays read back as empty rather than null.
 */
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    public class RiskAssessmentBatchConfigEditDto
    {
        private MatrixConfigurationDto[] _matrixes;
        private Segment[] _segments;

        /// <summary>
        /// Item has no fallback and can be null, unlike the two arrays.
        /// </summary>
        public RiskAssessmentBatchConfigEditInput Item { get; set; }
        public MatrixConfigurationDto[] Matrixes { get => _matrixes ?? (_matrixes = System.Array.Empty<MatrixConfigurationDto>()); set => _matrixes = value; }
        public Segment[] Segments { get => _segments ?? (_segments = System.Array.Empty<Segment>()); set => _segments = value; }
    }
}

using System;
using Peltafen.Compliance.People;
using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.RiskMatrix.Operational
{
    /// <summary>
    /// An assessment with its person and the matrices it can be shown against.
    /// </summary>
    public class RiskAssessmentDetailsDto
    {
        private MatrixConfigurationDto[] _matrixes;

        public long Id { get; set; }

        public PersonDto2 Person { get; set; }
        public RiskAssessmentDto Assessment { get; set; }
        /// <summary>
        /// Reads as an empty array, never null.
        /// </summary>
        public MatrixConfigurationDto[] Matrixes { get => _matrixes ?? (_matrixes = System.Array.Empty<MatrixConfigurationDto>()); set => _matrixes = value; }
    }
}

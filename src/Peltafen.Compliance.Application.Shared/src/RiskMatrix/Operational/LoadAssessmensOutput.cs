/*
 * Returns the loaded assessments; the getter replaces a null array with an empty one, so callers
 * never receive null.
 */
namespace Peltafen.Compliance.RiskMatrix.Operational
{
    public class LoadAssessmensOutput
    {
        private RiskAssessmentDto[] _assessments;

        public RiskAssessmentDto[] Assessments { get => _assessments ?? (_assessments = System.Array.Empty<RiskAssessmentDto>()); set => _assessments = value; }
    }
}

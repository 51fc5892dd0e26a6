/*
 * Names the stored evaluation whose report is requested, by its id.
 */
namespace Peltafen.Compliance.LdiModule.Api
{
    public class EvaluationReportRequest
    {
        public long EvaluationId { get; set; }
    }
}

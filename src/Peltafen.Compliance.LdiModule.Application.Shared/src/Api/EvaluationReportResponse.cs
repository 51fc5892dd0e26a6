/*
 * Carries a report file's bytes together with the content type describing them.
 */
namespace Peltafen.Compliance.LdiModule.Api
{
    public class EvaluationReportResponse
    {
        public string ContentType { get; set; }
        
        public byte[] FileContent { get; set; }
    }
}

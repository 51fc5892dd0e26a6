/*
 * Request for a certificate of one evaluation, with optional comments and flags to include the
 * opinion, negative results and searched sources.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.LdiModule.Search
{
    public class CertificateInput
    {
        [Required]
        public long EvaluationId { get; set; }

        public string Comments { get; set; }

        public bool IncludeOpinion { get; set; }

        public bool IncludeNegativeResults { get; set; }

        public bool IncludeSearchedSources { get; set; }

    }
}

/*
 * Carries one on-line evaluation: the searched subject's name, document and other identifiers, the
 * system result and the user's verdict with an opinion, and the source matches and bulletins with
 * the search terms that produced them. MaxLength caps the length of the searched text fields.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Search
{
    public class OnLineEvaluationInput : IShouldNormalize
    {
        public long EvaluationId { get; set; }

        [MaxLength(256)]
        public string SearchedName { get; set; }

        [MaxLength(128)]
        public string SearchedDocument { get; set; }

        [MaxLength(128)]
        public string SearchedIdTributaria { get; set; }

        [MaxLength(10)]
        public string SearchedPersonType { get; set; }

        [MaxLength(10)]
        public string SearchedIdentificationType { get; set; }

        /// <summary>
        /// Nullable, so a search with no expedition date keeps null.
        /// </summary>
        public System.DateTime? SearchedExpeditionDate { get; set; }

        public string SearchedRol { get; set; }

        public string SearchedTipoDocumento { get; set; }

        public string SearchedSexo { get; set; }

        public bool IncludesOwnSources { get; set; }

        public MatchResult SystemResult { get; set; }

        public EvaluationResultType Evaluation { get; set; }

        public string Opinion { get; set; }

        public SourcesSearchTerms SourcesSearchTerms { get; set; }

        public OnLineEvaluationInputMatch[] Matches { get; set; }

        public BulletinsSearchTerms BulletinsSearchTerms { get; set; }

        public OnLineEvaluationInputBulletin[] Bulletins { get; set; }

        public void Normalize()
        {
            // Blank values become null and the rest are trimmed, so "  " gives null and " Ana "
            // gives "Ana"; only these three fields are touched.
            Opinion = string.IsNullOrWhiteSpace(Opinion) ? null : Opinion.Trim();
            SearchedName = string.IsNullOrWhiteSpace(SearchedName) ? null : SearchedName.Trim();
            SearchedDocument = string.IsNullOrWhiteSpace(SearchedDocument) ? null : SearchedDocument.Trim();
        }
    }
}

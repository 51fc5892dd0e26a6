/*
 * Carries an evaluation to the client. Its creator and evaluator appear both as raw ids and as
 * UserListDto objects.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// An evaluation as shown to the user; Prev/NextEvaluationId link the evaluations of the same
    /// subject into a chain.
    /// </summary>
    public class EvaluationDto : EntityDto<long>
    {
        /// <summary>
        /// Nullable, so an evaluation may have no neighbour on either side of the chain.
        /// </summary>
        public long? PrevEvaluationId { get; set; }

        public long? NextEvaluationId { get; set; }

        public DateTime CreatedOnUtc { get; set; }

        public long CreatedById { get; set; }

        public LdiServiceKind ServiceKind { get; set; }

        public string Identification { get; set; }

        public long? PersonId { get; set; }

        public string SearchedName { get; set; }

        public string SearchedDocument { get; set; }

        public string SearchedIdTributaria { get; set; }

        public bool IncludesOwnSources { get; set; }

        public int MatchCount { get; set; }

        public MatchResult SystemResult { get; set; }

        public EvaluationResultType EvaluationResult { get; set; }

        /// <summary>
        /// EvaluatedById and EvaluatedOnUtc are nullable, unlike the creation fields, so an
        /// evaluation can exist before anyone has evaluated it.
        /// </summary>
        public long? EvaluatedById { get; set; }

        public DateTime? EvaluatedOnUtc { get; set; }

        public UserListDto CreatedBy { get; set; }

        public UserListDto EvaluatedBy { get; set; }
    }
}

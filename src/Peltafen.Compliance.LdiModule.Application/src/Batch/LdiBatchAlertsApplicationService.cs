/*
 * Serves tenant users working on batch-control alerts: it records the treatment of an alert,
 * summarizes an evaluation's matches, walks the chain of evaluations linked by their next and
 * previous ids, and reads, downloads, edits and deletes alert attachments. Every public method
 * resolves the current tenant and filters its lookups by it, either directly or through an alert
 * already checked against it. Repository calls and the DbContext work in the ambient unit of work.
 * RegisterAlertTreatment therefore saves once and then reads the alert back. RegisterUserTagsAsync
 * shares one label list across all matches of a single treatment call.
 */
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.MultiTenancy;
using Abp.Timing;
using Abp.UI;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule.Evaluations;
using Peltafen.Compliance.LdiModule.Search;
using Peltafen.Compliance.Storage;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.LdiModule.Batch
{
    /// <summary>
    /// The attributes apply to every public method below, so callers must be on the tenant side and
    /// hold the Ldi.Tenant.Ui permission.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Ldi.Tenant.Ui")]
    public class LdiBatchAlertsApplicationService : LdiApplicationServiceBase, ILdiBatchAlertsApplicationService
    {
        
        private readonly IBinaryObjectManager _binaryObjectManager;
        private readonly ITempFileCacheManager _tempFileCacheManager;

        private readonly IRepository<Evaluation, long> _evaluationRepository;
        private readonly IRepository<EvaluationMatch, long> _evaluationMatchRepository;
        /// <summary>
        /// Alerts use string keys, unlike the other entities here, which use long keys.
        /// </summary>
        private readonly IRepository<SourceKindBatchControlAlert, string> _sourceKindBatchControlAlertRepository;
        /// <summary>
        /// Each attachment points to a binary object, and DeleteAlertAttachment removes both of
        /// them.
        /// </summary>
        private readonly IRepository<SourceKindBatchControlAlertAttachment, long> _sourceKindBatchControlAlertAttachmentRepository;
        /// <summary>
        /// Tags belong to a user within a tenant and are created from match labels during alert
        /// treatment.
        /// </summary>
        private readonly IRepository<Tag, long> _tagRepository;

        public LdiBatchAlertsApplicationService
        (
          IBinaryObjectManager binaryObjectManager
        , ITempFileCacheManager tempFileCacheManager
        , IRepository<Evaluation, long> evaluationRepository
        , IRepository<EvaluationMatch, long> evaluationMatchRepository
        , IRepository<SourceKindBatchControlAlert, string> sourceKindBatchControlAlertRepository
        , IRepository<SourceKindBatchControlAlertAttachment, long> sourceKindBatchControlAlertAttachmentRepository
        , IRepository<Tag, long> tagRepository
        )
        {
            
            this._binaryObjectManager = binaryObjectManager;
            this._tempFileCacheManager = tempFileCacheManager;
            this._evaluationRepository = evaluationRepository;
            this._evaluationMatchRepository = evaluationMatchRepository;
            this._sourceKindBatchControlAlertRepository = sourceKindBatchControlAlertRepository;
            this._sourceKindBatchControlAlertAttachmentRepository = sourceKindBatchControlAlertAttachmentRepository;
            this._tagRepository = tagRepository;
        }

        #region Evaluation Alerts

        /// <returns>alert DTO</returns>
        [HttpPost]
        public async Task<SourceKindBatchControlAlertDto> RegisterAlertTreatment(SourceKindBatchControlAlertInput input)
        {
            // The alert and its evaluation are validated first. The method then writes the
            // evaluation result, evaluator and time, and inserts or updates the opinion row. Each
            // listed match gets its labels and result updated, and new labels are stored as the
            // user's tags. Finally the alert is stamped as treated, changes are saved once, and
            // the alert is returned after being read back.
            var tenantId = GetCurrentTenantIdOrCrash();
            var alert = await _sourceKindBatchControlAlertRepository.FirstOrDefaultAsync(x => x.Id == input.AlertId && x.TenantId == tenantId);
            // An alert that is already treated is reported as not found, so a second treatment of
            // the same alert fails with the same message as a missing one.
            if (alert == null || alert.TreatedOnUtc.HasValue)
            {
                throw new UserFriendlyException(L("Ldi.SourceKindBatchControlAlert.NotFound"));
            }
            // The evaluation named in the input must be the one the alert links to, so this alert
            // cannot be used to write to another evaluation.
            if (alert.EvaluationId != input.Evaluation.EvaluationId)
            {
                throw new UserFriendlyException("EvaluationId missmatch!");
            }

            // This lookup has no tenant filter of its own; it relies on EvaluationId having come
            // from the alert, which was filtered by tenant.
            var evaluation = await _evaluationRepository.FirstOrDefaultAsync(x => x.Id == alert.EvaluationId);
            if (evaluation == null)
            {
                throw new UserFriendlyException(L("Ldi.Evaluation.NotFound"));
            }

            // The null-forgiving Value access throws InvalidOperationException when the session
            // has no user.
            var userId = AbpSession.UserId!.Value;
            // One timestamp is reused for the evaluation and the alert, so both show the same
            // treatment time.
            var evaluatedOnUtc = Clock.Now.Truncate();
            // One list is shared by all matches, so a label repeated across matches is inserted as
            // a tag at most once per call.
            var insertedLabels = new List<string>(32);

            evaluation.EvaluationResult = input.Evaluation.Evaluation;
            evaluation.EvaluatedById = userId;
            evaluation.EvaluatedOnUtc = evaluatedOnUtc;
            await _evaluationRepository.UpdateAsync(evaluation);

            // Taking the DbContext of the current unit of work means the opinion row is written by
            // the same SaveChangesAsync as the repository updates.
            var context = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            // This is an upsert keyed by evaluation id; if several rows existed, only the first
            // returned would be updated.
            var evalClob = await context.EvaluationClobData.FirstOrDefaultAsync(x => x.EvaluationId == evaluation.Id);
            if (evalClob != null)
            {
                evalClob.Opinion = input.Evaluation.Opinion;
                context.EvaluationClobData.Update(evalClob);
            }
            else
            {
                context.EvaluationClobData.Add(new()
                {
                    TenantId = evaluation.TenantId,
                    EvaluationId = evaluation.Id,
                    Opinion = input.Evaluation.Opinion
                });
            }

            // When Matches is null, the lifted comparison yields false and the loop is skipped.
            if (input.Evaluation.Matches?.Length > 0)
            {
                foreach (var m in input.Evaluation.Matches)
                {
                    var match = await _evaluationMatchRepository.FirstOrDefaultAsync(x => x.Id == m.Id && x.TenantId == tenantId);
                    if (match == null)
                    {
                        // One unknown match id throws and ends the call, so the remaining matches
                        // and the final save are skipped.
                        throw new UserFriendlyException(L("Ldi.EvaluationMatches.NotFound"));
                    }

                    match.Labels = m.Labels.SerializeLabels();
                    match.EvaluationResult = m.Evaluation;

                    await _evaluationMatchRepository.UpdateAsync(match);

                    await RegisterUserTagsAsync(tenantId, userId, m.Labels, insertedLabels);
                }
            }

            // The opinion is kept on the alert as well as in the evaluation's opinion row.
            alert.Opinion = input.Evaluation.Opinion;
            alert.TreatedOnUtc = evaluatedOnUtc;
            alert.TreatedByUserId = userId;
            await _sourceKindBatchControlAlertRepository.UpdateAsync(alert);

            // Saving here persists the updates, the opinion row and any new tags before the alert
            // is read back.
            await CurrentUnitOfWork.SaveChangesAsync();

            // The re-query loads the evaluation's creator and evaluator and the control record so
            // the DTO mapping has them; filtering by id alone suffices because the tenant was
            // checked above.
            alert = await _sourceKindBatchControlAlertRepository.GetAll()
                .Include(x => x.Evaluation).ThenInclude(x => x.CreatedBy)
                .Include(x => x.Evaluation).ThenInclude(x => x.EvaluatedBy)
                .Include(x => x.PersonControlRecord)
                .FirstOrDefaultAsync(x => x.Id == input.AlertId);

            return ObjectMapper.Map<SourceKindBatchControlAlertDto>(alert);
        }

        #endregion Evaluation Alerts

        #region Evaluation History
        /// <summary>
        /// Returns null instead of throwing. Public callers either raise a not-found error or stop
        /// walking the chain.
        /// </summary>
        private async Task<Evaluation?> GetEvaluationAsync(int tenantId, long id)
            => await _evaluationRepository.GetAll()
                .Include(x => x.CreatedBy)
                .Include(x => x.EvaluatedBy)
                .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);


        /// <summary>
        /// Throws when the evaluation does not belong to the tenant; otherwise delegates to the
        /// summary builder.
        /// </summary>
        [HttpGet]
        public async Task<EvaluationDetailsMatches?> GetEvaluationDetailsMatches(long evaluationId)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var eval = await GetEvaluationAsync(tenantId, evaluationId);
            if(eval == null)
            {
                throw new UserFriendlyException(L("Ldi.Evaluation.NotFound"));
            }
            return await GetEvaluationDetailsMatchesAsync(eval);
        }
        private async Task<EvaluationDetailsMatches?> GetEvaluationDetailsMatchesAsync(Evaluation eval)
        {

            // A stored MatchCount of zero skips the query. Otherwise matches come back ordered
            // highest score first.
            var matches =
                eval.MatchCount == 0
                ? new List<EvaluationMatch>(0)
                : await _evaluationMatchRepository.GetAll()
                .Include(x => x.Source)
                .Include(x => x.SourceKind)
                .Where(x => x.EvaluationId == eval.Id)
                .OrderByDescending(x => x.Score)
                .ToListAsync();

            // Stored and loaded counts must agree. For example, MatchCount 3 with only 2 rows
            // found is reported as missing matches.
            if(eval.MatchCount != matches.Count)
            {
                throw new UserFriendlyException(L("Ldi.EvaluationMatches.NotFound"));
            }

            // The two system counts split matches by IsDocumentMatch, so they add up to
            // MatchCount. Convert.ToInt32 rounds halves to even: scores 80 and 45 average 62.5,
            // which becomes 62. While the evaluation result is NotSet, all matches go into
            // NonEvaluatedMatches and both result lists stay empty; after that, the reverse holds.
            if (matches.Count > 0)
            {
                return new EvaluationDetailsMatches
                {
                    MatchCount = matches.Count,
                    NegativeMatchCount = matches.Count(x => x.EvaluationResult == EvaluationResultType.Negative),
                    PositiveMatchCount = matches.Count(x => x.EvaluationResult == EvaluationResultType.Positive),
                    SystemPosibleMatchCount = matches.Count(x => !x.IsDocumentMatch),
                    SystemPositiveMatchCount = matches.Count(x => x.IsDocumentMatch),
                    MaxScore = matches.Max(x => x.Score),
                    MinScore = matches.Min(x => x.Score),
                    AverageScore = Convert.ToInt32(matches.Average(x => x.Score)),
                    NegativeMatches = eval.EvaluationResult != EvaluationResultType.NotSet
                        ? ObjectMapper.Map<EvaluationMatchDto[]>(matches.Where(x => x.EvaluationResult == EvaluationResultType.Negative))
                        : Array.Empty<EvaluationMatchDto>(),
                    PositiveMatches = eval.EvaluationResult != EvaluationResultType.NotSet
                        ? ObjectMapper.Map<EvaluationMatchDto[]>(matches.Where(x => x.EvaluationResult == EvaluationResultType.Positive))
                        : Array.Empty<EvaluationMatchDto>(),
                    NonEvaluatedMatches = eval.EvaluationResult == EvaluationResultType.NotSet
                        ? ObjectMapper.Map<OnLineEvaluationInputMatch[]>(matches)
                        : Array.Empty<OnLineEvaluationInputMatch>()
                }; ;
            }
            
            // With no matches, a default summary with zero counts is returned.
            return new EvaluationDetailsMatches();
        }

        /// <summary>
        /// Builds a newest-first list around the given evaluation. First it walks forward through
        /// NextEvaluationId, inserting each evaluation at the front; then it appends up to five
        /// predecessors. For example, starting at C in the chain A-B-C-D-E gives [C], then [D, C],
        /// then [E, D, C], and finally [E, D, C, B, A].
        /// </summary>
        [HttpGet]
        public async Task<EvaluationDto[]> GetEvaluationHistory(long fromEvaluationId)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var eval = await GetEvaluationAsync(tenantId, fromEvaluationId);
            if(eval == null)
            {
                throw new UserFriendlyException(L("Ldi.Evaluation.NotFound"));
            }

            var evals = new List<EvaluationDto>(12);
            var currentEval = eval;
            evals.Add(ObjectMapper.Map<EvaluationDto>(currentEval));
            
            // The forward walk has no count limit. It stops when an evaluation has no next id or
            // the next one is not found for this tenant.
            while(currentEval != null && currentEval.NextEvaluationId.HasValue)
            {
                currentEval = await GetEvaluationAsync(tenantId, currentEval.NextEvaluationId.Value);
                if(currentEval != null)
                {
                    evals.Insert(0, ObjectMapper.Map<EvaluationDto>(currentEval));
                }
            }

            var mark = 0;
            // Forward entries were all inserted at the front, so the last element is still the
            // starting evaluation.
            var idx = evals.Count - 1;
            if(evals[idx].PrevEvaluationId.HasValue)
            {
                var prevEval = await GetEvaluationAsync(tenantId, evals[idx].PrevEvaluationId.Value);
                while(prevEval != null)
                {
                    evals.Add(ObjectMapper.Map<EvaluationDto>(prevEval));
                    mark++;
                    // At most five earlier evaluations are added; GetMoreEvaluationHistory
                    // continues from a given id.
                    if (mark >= 5) break;
                    if (!prevEval.PrevEvaluationId.HasValue) break;
                    prevEval = await GetEvaluationAsync(tenantId, prevEval.PrevEvaluationId.Value);
                }
            }

            return evals.ToArray();
        }


        /// <summary>
        /// Returns the given evaluation followed by up to five predecessors, oldest last. An
        /// unknown id gives an empty array rather than an error.
        /// </summary>
        public async Task<EvaluationDto[]> GetMoreEvaluationHistory(long fromEvaluationId)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var evals = new List<EvaluationDto>(8);
            var eval = await GetEvaluationAsync(tenantId, fromEvaluationId);

            if (eval != null)
            {
                evals.Add(ObjectMapper.Map<EvaluationDto>(eval));
                // Five steps at most, so the result holds no more than six entries.
                for (var i = 0; i < 5; i++)
                {
                    if (eval == null || !eval.PrevEvaluationId.HasValue) break;
                    eval = await GetEvaluationAsync(tenantId, eval.PrevEvaluationId.Value);
                    if (eval != null)
                    {
                        evals.Add(ObjectMapper.Map<EvaluationDto>(eval));
                    }
                }
            }

            return evals.ToArray();
        }

        #endregion Evaluation History

        #region Alert Attachment
        /// <summary>
        /// A label is skipped when IsPresent rejects it, when it is longer than 30 characters, or
        /// when it was already inserted during this call. A tag is inserted only when the user has
        /// no tag with that value. The filter is evaluated lazily as the loop runs, so a label
        /// repeated within one array is skipped once its first occurrence has been added to
        /// insertedLabels.
        /// </summary>
        private async Task RegisterUserTagsAsync(int tenantId, long userId, string[] labels, List<string> insertedLabels)
        {
            if(labels != null && labels.Length > 0)
            {
                foreach(var label in labels.Where(x => x.IsPresent() && x.Length <= 30 && !insertedLabels.Contains(x)))
                {
                    var tag = await _tagRepository.FirstOrDefaultAsync(x => x.Value == label && x.UserId == userId && x.TenantId == tenantId);
                    if(tag == null)
                    {
                        insertedLabels.Add(label);
                        await _tagRepository.InsertOrUpdateAsync(new Tag() { TenantId = tenantId, UserId = userId, Value = label });
                    }
                }
            }
        }

        /// <summary>
        /// Loads the same navigations as the read-back in RegisterAlertTreatment, so both return
        /// equally filled DTOs.
        /// </summary>
        [HttpGet]
        public async Task<SourceKindBatchControlAlertDto?> GetSourceKindBatchAlert(EntityDto<string> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var alert = await _sourceKindBatchControlAlertRepository.GetAll()
                .Include(x => x.Evaluation).ThenInclude(x => x.CreatedBy)
                .Include(x => x.Evaluation).ThenInclude(x => x.EvaluatedBy)
                .Include(x => x.PersonControlRecord)
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (alert == null)
            {
                throw new UserFriendlyException(L("Ldi.SourceKindBatchControlAlert.NotFound"));
            }

            return ObjectMapper.Map<SourceKindBatchControlAlertDto>(alert);
        }

        /// <summary>
        /// Loads the attachment with its bytes without tracking and caches the bytes under the new
        /// FileDto's token. Only the token DTO is returned; the content is fetched separately using
        /// that token.
        /// </summary>
        [HttpGet]
        public async Task<FileDto?> GetSourceKindBatchAlertAttachmentFileDto(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var attachment = await _sourceKindBatchControlAlertAttachmentRepository.GetAll()
                .AsNoTracking()
                .Include(p => p.BinaryObject)
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (attachment == null)
            {
                throw new UserFriendlyException(L("SourceKindBatchControlAlertAttachment.Msg.NotFound"));
            }

            // The binary object's Description is passed as the file's name argument, and the
            // content type is always application/octet-stream.
            var file = new FileDto(attachment.BinaryObject.Description, "application/octet-stream");
            _tempFileCacheManager.SetFile(file.FileToken, attachment.BinaryObject.Bytes);

            return file;
        }

        /// <summary>
        /// Returns the attachment fields without loading the binary content.
        /// </summary>
        [HttpGet]
        public async Task<SourceKindBatchControlAlertAttachmentDto?> GetSourceKindBatchAlertAttachmentForEdit(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var attachment = await _sourceKindBatchControlAlertAttachmentRepository.GetAll()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (attachment == null)
            {
                throw new UserFriendlyException(L("SourceKindBatchControlAlertAttachment.Msg.NotFound"));
            }

            return ObjectMapper.Map<SourceKindBatchControlAlertAttachmentDto>(attachment);
        }

        /// <summary>
        /// expects incoming parameter on alert id
        /// </summary>
        [HttpGet]
        public async Task<SourceKindBatchControlAlertAttachmentDto[]> GetSourceKindBatchAlertAttachments(string alertId)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // The alert is checked against the tenant first. An unknown id throws instead of
            // yielding an empty list, and the attachment query below then filters only by alert
            // id.
            var alert = await _sourceKindBatchControlAlertRepository.GetAll()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == alertId && x.TenantId == tenantId);
            if (alert == null)
            {
                throw new UserFriendlyException(L("Ldi.SourceKindBatchControlAlert.NotFound"));
            }

            var attachments = await _sourceKindBatchControlAlertAttachmentRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.AlertId == alert.Id)
                .ToArrayAsync();

            return ObjectMapper.Map<SourceKindBatchControlAlertAttachmentDto[]>(attachments);
        }

        [HttpPost]
        public async Task DeleteAlertAttachment(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var attachment = await _sourceKindBatchControlAlertAttachmentRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (attachment == null)
            {
                throw new UserFriendlyException(L("SourceKindBatchControlAlertAttachment.Msg.NotFound"));
            }

            // The attachment row and its binary object are removed in one save. A constraint
            // violation becomes a user message, and any other DbUpdateException is passed to
            // ReThrow.
            try
            {
                await _sourceKindBatchControlAlertAttachmentRepository.DeleteAsync(attachment);
                // BinaryObjectId is still readable on the entity after it has been marked for
                // deletion.
                await _binaryObjectManager.DeleteAsync(attachment.BinaryObjectId);

                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException updex)
            {
                if (updex.IsConstraintException())
                {
                    throw new UserFriendlyException(L("SourceKindBatchControlAlertAttachment.Msg.DeleteConstrained"));
                }
                updex.ReThrow();
            }
        }

        [HttpPost]
        public async Task UpdateAlertAttachment(SourceKindBatchControlAlertAttachmentEditInput input)
        {
            // A missing Id is rejected with ArgumentException rather than a user-friendly error.
            if (!input.Id.HasValue)
            {
                throw new ArgumentException("Missing required attachment Id.");
            }
            var tenantId = GetCurrentTenantIdOrCrash();
            var attachment = await _sourceKindBatchControlAlertAttachmentRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (attachment == null)
            {
                throw new UserFriendlyException(L("SourceKindBatchControlAlertAttachment.Msg.NotFound"));
            }

            // Only Description and Notes can change; the alert link and binary content stay as
            // they are.
            attachment.Description = input.Description;
            attachment.Notes = input.Notes;

            await _sourceKindBatchControlAlertAttachmentRepository.UpdateAsync(attachment);
            await CurrentUnitOfWork.SaveChangesAsync();
        }
        #endregion Alert Attachment
    }
}

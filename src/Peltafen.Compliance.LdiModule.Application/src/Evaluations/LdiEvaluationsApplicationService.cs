/*
 * Serves tenant-scoped reads over evaluations, their matches, bulletins and predecessor
 * evaluations, and exports evaluation data as PDF files. Most endpoints take the current unit of
 * work's database context, resolve the current tenant and load rows without change tracking.
 * GetEvaluationAsync is the shared lookup that every detail endpoint relies on. Evaluations are
 * linked through NextEvaluationId and PrevEvaluationId: detail endpoints walk those links, while
 * list endpoints keep only evaluations with no next link. PDF endpoints store the generated bytes
 * in the temp file cache under the new file's token and return only the file descriptor.
 */
using Abp.Application.Features;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using System.Transactions;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule.Certificates;
using Peltafen.Compliance.LdiModule.Search;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    [AbpAuthorize("Ldi.Tenant.Ui", "Ldi.Tenant.Ui.Evaluations")]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class LdiEvaluationsApplicationService : LdiApplicationServiceBase, ILdiEvaluationsApplicationService
    {
        private readonly IFeatureChecker _featureChecker;
        private readonly EvaluationRepository _evaluationRepo;
        private readonly EvaluationMatchRepository _evaluationMatchRepo;
        private readonly IRepository<EvaluationBulletin, long> _evaluationBulletinRepo;
        private readonly IWebHostEnvironment _hostingEnvironment;
        /// <summary>
        /// Holds exported PDF bytes keyed by FileDto.FileToken, so the returned FileDto is the only
        /// handle a caller gets to the content.
        /// </summary>
        private readonly ITempFileCacheManager _tempFileCacheManager;

        public LdiEvaluationsApplicationService(IWebHostEnvironment hostingEnvironment,
            ITempFileCacheManager tempFileChangeManager,
            IFeatureChecker featureChecker,
            EvaluationRepository evaluationRepo,
            EvaluationMatchRepository evaluationMatchRepo,
            IRepository<EvaluationBulletin, long> evaluationBulletinRepo)
        {
            _hostingEnvironment = hostingEnvironment;
            _tempFileCacheManager = tempFileChangeManager;
            _featureChecker = featureChecker;
            _evaluationRepo = evaluationRepo;
            _evaluationMatchRepo = evaluationMatchRepo;
            _evaluationBulletinRepo = evaluationBulletinRepo;
        }

        /// <summary>
        /// Loads one evaluation with its creator and evaluator users, untracked. The query filters
        /// by id only, and the tenant is checked after loading. A row from another tenant gets the
        /// same not-found message as a missing row. With throwNotFound false, both cases return
        /// null instead, which the chain walks use as their stop signal.
        /// </summary>
        private async Task<Peltafen.Compliance.LdiModule.Evaluation> GetEvaluationAsync(ComplianceDbContext cntx, long id, int tenantId, bool throwNotFound = true)
        {
            var entity = await cntx.Evaluations
                .AsNoTracking()
                .Include(p => p.CreatedBy)
                .Include(p => p.EvaluatedBy)
                .Where(x => x.Id == id)
                .FirstOrDefaultAsync();

            if (entity == null)
            {
                if (throwNotFound)
                {
                    throw new UserFriendlyException(L("Ldi.Evaluation.NotFound"));
                }
                return null;
            }

            // Without this check, any tenant could read another tenant's evaluation by guessing
            // its id, because the query above does not filter by tenant.
            if (entity.TenantId != tenantId)
            {
                if (throwNotFound)
                {
                    throw new UserFriendlyException(L("Ldi.Evaluation.NotFound"));
                }
                return null;
            }

            return entity;
        }

        /// <summary>
        /// Runs outside any ambient transaction with read-uncommitted isolation, so the reads take
        /// no shared locks and can see rows other transactions have not yet committed.
        /// </summary>
        [UnitOfWork(TransactionScopeOption.Suppress, IsolationLevel.ReadUncommitted)]
        [HttpGet]
        public async Task<EvaluationDetails> EvaluationDetails(long id)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            var tenantId = GetCurrentTenantIdOrCrash();

            //retrieve all chained evaluations
            var eval = await GetEvaluationAsync(cntx, id, tenantId);
            // The first lookup throws when the id is missing or foreign, so eval is non-null here.
            // Each successor is inserted at index 0, which puts the newest evaluation first and
            // the requested one last. For example, if A has next B and B has next C, the list
            // becomes [C, B, A]. This forward walk has no length cap and ends at the first missing
            // or foreign successor.
            var evals = new List<EvaluationDto>(12) { ObjectMapper.Map<EvaluationDto>(eval) };
            while (eval != null && eval.NextEvaluationId != null)
            {
                eval = await GetEvaluationAsync(cntx, eval.NextEvaluationId.Value, tenantId, false);
                if (eval != null)
                {
                    evals.Insert(0, ObjectMapper.Map<EvaluationDto>(eval));
                }
            }

            //retrieve some previous evaluations if the are not chained.
            var i = 0;
            // The last entry is always the requested evaluation, because successors were only ever
            // inserted before it.
            var current = evals.Count - 1;
            if (evals[current].PrevEvaluationId != null)
            {
                eval = await GetEvaluationAsync(cntx, evals[current].PrevEvaluationId.Value, tenantId, false);
                // Appends at most five predecessors after the requested entry. Continuing the
                // example, if A has previous P1 and P1 has previous P2, the list becomes [C, B, A,
                // P1, P2]. The loop also stops at a missing or foreign predecessor, or at one with
                // no PrevEvaluationId.
                while (eval != null)
                {
                    evals.Add(ObjectMapper.Map<EvaluationDto>(eval));
                    ++i;
                    if (i >= 5)
                    {
                        break;
                    }
                    if (eval.PrevEvaluationId == null)
                    {
                        break;
                    }
                    eval = await GetEvaluationAsync(cntx, eval.PrevEvaluationId.Value, tenantId, false);
                }
            }

            return new EvaluationDetails
            {
                Evaluations = evals.ToArray()
            };
        }

        [UnitOfWork(TransactionScopeOption.Suppress, IsolationLevel.ReadUncommitted)]
        [HttpGet]
        public async Task<EvaluationDetailsBulletins> EvaluationDetailsBulletins(long id)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            var tenantId = GetCurrentTenantIdOrCrash();

            // Throws for a missing or foreign id, so eval.Id below is always safe to read.
            var eval = await GetEvaluationAsync(cntx, id, tenantId);

            var evaluationClob = await cntx.EvaluationClobData
                .AsNoTracking()
                .Where(x => x.EvaluationId == eval.Id)
                .FirstOrDefaultAsync();

            // Bulletins are loaded only when a clob row exists and holds a present serialized
            // bulletins search request; otherwise the result is empty without querying.
            var searchedBulletins = evaluationClob != null && evaluationClob.SerializedBulletinsSearchRequest.IsPresent();

            List<EvaluationBulletin> bulletins;
            if (!searchedBulletins)
            {
                bulletins = new List<EvaluationBulletin>(0);
            }
            else
            {
                // Filters by tenant as well as evaluation id and orders by Year, newest first;
                // Country is included for the mapping.
                bulletins = await _evaluationBulletinRepo.GetAll().Include(entity => entity.Country).Where(entity => entity.EvaluationId == eval.Id && entity.TenantId == tenantId)
                                        .OrderByDescending(entity => entity.Year)
                                        .ToListAsync();
            }

            // The feature flag is read for the tenant whether or not a search ran.
            // WasSearchPerformed lets the caller tell "never searched" apart from "searched and
            // found nothing".
            return new EvaluationDetailsBulletins
            {
                Bulletins = ObjectMapper.Map<EvaluationBulletinDto[]>(bulletins),
                IsBulltinsFeatureEnabled = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.Boletines"),
                WasSearchPerformed = searchedBulletins
            };
        }

        [UnitOfWork(TransactionScopeOption.Suppress, IsolationLevel.ReadUncommitted)]
        [HttpGet]
        public async Task<EvaluationDetailsMatches> EvaluationDetailsMarches(long id)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            var tenantId = GetCurrentTenantIdOrCrash();

            var eval = await GetEvaluationAsync(cntx, id, tenantId);

            List<EvaluationMatch> matches;
            // The stored MatchCount decides whether the match rows are queried at all.
            if (eval.MatchCount == 0)
            {
                matches = new List<EvaluationMatch>(0);
            }
            else
            {
                matches = await cntx.EvaluationMatches
                    .AsNoTracking()
                    .Include(p => p.SourceKind)
                    .Include(p => p.Source)
                    .Where(x => x.EvaluationId == eval.Id)
                    .OrderByDescending(p => p.Score)
                    .ToListAsync();
            }

            // Refuses to return statistics built from a partial set. For example, a stored
            // MatchCount of 3 with only 2 loaded rows raises the not-found error.
            if (eval.MatchCount != matches.Count)
            {
                //fail safety net
                throw new UserFriendlyException(L("Ldi.EvaluationMatches.NotFound"));
            }

            // The guard matters because Max, Min and Average over non-nullable numbers throw on an
            // empty sequence. AverageScore is rounded by Convert.ToInt32, which rounds halves to
            // even: scores 80 and 85 average 82.5 and give 82, while 81 and 86 average 83.5 and
            // give 84. While the evaluation is NotEvaluated, every match goes to
            // NonEvaluatedMatches and the positive and negative lists stay empty; once it is
            // evaluated, the reverse holds.
            if (matches.Count > 0)
            {
                return new EvaluationDetailsMatches
                {
                    MatchCount = matches.Count,
                    NegativeMatchCount = matches.Count(entity => entity.EvaluationResult == EvaluationResultType.Negative),
                    PositiveMatchCount = matches.Count(entity => entity.EvaluationResult == EvaluationResultType.Positive),
                    SystemPosibleMatchCount = matches.Count(entity => entity.IsDocumentMatch == false),
                    SystemPositiveMatchCount = matches.Count(entity => entity.IsDocumentMatch == true),
                    MaxScore = matches.Max(entity => entity.Score),
                    MinScore = matches.Min(entity => entity.Score),
                    AverageScore = Convert.ToInt32(matches.Average(entity => entity.Score)),
                    NegativeMatches = eval.EvaluationResult == EvaluationResultType.NotEvaluated
                                        ? Array.Empty<EvaluationMatchDto>()
                                        : ObjectMapper.Map<EvaluationMatchDto[]>(matches.Where(entity => entity.EvaluationResult == EvaluationResultType.Negative)),
                    PositiveMatches = eval.EvaluationResult == EvaluationResultType.NotEvaluated
                                        ? Array.Empty<EvaluationMatchDto>()
                                        : ObjectMapper.Map<EvaluationMatchDto[]>(matches.Where(entity => entity.EvaluationResult == EvaluationResultType.Positive)),
                    NonEvaluatedMatches = eval.EvaluationResult != EvaluationResultType.NotEvaluated
                                        ? Array.Empty<OnLineEvaluationInputMatch>()
                                        : ObjectMapper.Map<OnLineEvaluationInputMatch[]>(matches)
                };
            }

            // Reached only when MatchCount is zero, and returns an object with default values.
            return new EvaluationDetailsMatches();
        }


        [UnitOfWork(TransactionScopeOption.Suppress, IsolationLevel.ReadUncommitted)]
        [HttpGet]
        public async Task<EvaluationDto[]> EvaluationDetailsPrevs(long id)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            var tenantId = GetCurrentTenantIdOrCrash();

            var result = new List<EvaluationDto>(10);
            var entity = await GetEvaluationAsync(cntx, id, tenantId);
            if (entity != null)
            {
                result.Add(ObjectMapper.Map<EvaluationDto>(entity));
                // Returns the requested evaluation plus at most five predecessors, six entries in
                // all. A null predecessor leaves entity null, and the next pass then stops the
                // walk.
                for (var i = 0; i < 5; i++)
                {
                    if (entity?.PrevEvaluationId == null)
                    {
                        break;
                    }
                    // Calls the lookup without throwing, so a missing or foreign predecessor
                    // yields null. Results run from the requested evaluation to progressively
                    // older ones.
                    entity = await GetEvaluationAsync(cntx, entity.PrevEvaluationId.Value, tenantId, false);
                    if (entity != null)
                    {
                        result.Add(ObjectMapper.Map<EvaluationDto>(entity));
                    }
                }
            }

            return result.ToArray();
        }

        [UnitOfWork(TransactionScopeOption.Suppress, IsolationLevel.ReadUncommitted)]
        [HttpPost]
        public async Task<EvaluationListOutput> Evaluations(EvaluationListInput input)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantIdOrCrash();

            var serviceKindResult = LdiServiceKind.PureDecision;
            MatchResult systemResult = MatchResult.Unknown;

            // Matches the text exactly and case-sensitively. Any other value, including null,
            // leaves Unknown, which turns the system-result filter off.
            if ("Posible".Equals(input.SystemResult))
            {
                systemResult = MatchResult.Posible;
            }
            else if ("Positive".Equals(input.SystemResult))
            {
                systemResult = MatchResult.Positive;
            }
            else if ("Negative".Equals(input.SystemResult))
            {
                systemResult = MatchResult.Negative;
            }

            // A null ServiceKindId gives a null string, the parse fails, and no service-kind
            // filter is applied. Numeric text also parses, even for a value the enum does not
            // define: "99" succeeds and then matches no rows.
            var hasparsedServiceKind = Enum.TryParse<LdiServiceKind>(input.ServiceKindId?.ToString(), out serviceKindResult);
            // Parsed case-sensitively by name or number; the filter applies only when parsing
            // succeeds.
            var hasparsedEvalResult = Enum.TryParse<EvaluationResultType>(input.EvaluationResult, out EvaluationResultType evalResult);

            // Only evaluations with no NextEvaluationId are listed, so each chain shows up once,
            // through its newest evaluation. The date range applies only when both From and To are
            // set, and both bounds are inclusive. An evaluation with no evaluator is compared as
            // evaluator id 0. The text filter is a substring match on the searched name or
            // document.
            var query = cntx.Evaluations
                .AsNoTracking()
                .Include(p => p.CreatedBy)
                .Include(p => p.EvaluatedBy)
                .Where(p => p.TenantId == tenantId
                            && p.NextEvaluationId == null
                )
                .WhereIf(input.From.HasValue && input.To.HasValue, p => p.CreatedOnUtc >= input.From && p.CreatedOnUtc <= input.To)
                .WhereIf(input.CreatedByIds?.Length > 0, p => input.CreatedByIds.Contains(p.CreatedById))
                .WhereIf(input.EvaluatedByIds?.Length > 0, p => input.EvaluatedByIds.Contains(p.EvaluatedById ?? 0))
                .WhereIf(hasparsedServiceKind, p => (int)p.ServiceKind == (int)serviceKindResult)
                .WhereIf(systemResult != MatchResult.Unknown, p => (int)p.SystemResult == (int)systemResult)
                .WhereIf(hasparsedEvalResult, p => (int)p.EvaluationResult == (int)evalResult)
                .WhereIf(!input.Filter.IsNullOrEmpty(), p => p.SearchedName.Contains(input.Filter) || p.SearchedDocument.Contains(input.Filter));

            // Counted before paging, so the total covers every filtered row rather than just the
            // returned page.
            var totalCount = await query.CountAsync();

            // Sorting is a text expression parsed by System.Linq.Dynamic.Core, so it must name
            // members of the evaluation entity.
            var entities = await query
                                .OrderBy(input.Sorting)
                                .PageBy(input)
                                .ToListAsync();

            // Both id lists cover the whole tenant and are not narrowed by any input filter.
            var createdByIds = await _evaluationRepo.GetCreatorUserIdsAsync(tenantId);
            var evaluatedByIds = await _evaluationRepo.GetEvaluatorUserIdsAsync(tenantId);

            return new EvaluationListOutput
            {
                CreatedByIds = createdByIds,
                EvaluatedByIds = evaluatedByIds,
                Evaluations = new PagedResultDto<EvaluationDto>(
                    totalCount,
                    ObjectMapper.Map<List<EvaluationDto>>(entities)
                )
            };
        }

        [UnitOfWork(TransactionScopeOption.Suppress, IsolationLevel.ReadUncommitted)]
        [HttpPost]
        public async Task<EvaluationBySourceKindListOutput> EvaluationsBySourceKinds(EvaluationBySourceKindListInput input)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantIdOrCrash();

            var systemResult = MatchResult.Unknown;
            if ("Posible".Equals(input.SystemResult))
            {
                systemResult = MatchResult.Posible;
            }
            else if ("Positive".Equals(input.SystemResult))
            {
                systemResult = MatchResult.Positive;
            }
            else if ("Negative".Equals(input.SystemResult))
            {
                systemResult = MatchResult.Negative;
            }


            // Only chain heads that have at least one match are kept. The source-kind filter keeps
            // an evaluation when any of its matches has a listed kind, yet every match is still
            // included. Unlike Evaluations, there is no service-kind or evaluation-result filter
            // here.
            var query = cntx.Evaluations
                .AsNoTracking()
                .Include(p => p.CreatedBy)
                .Include(p => p.EvaluatedBy)
                .Include(p => p.Matches).ThenInclude(m => m.SourceKind)
                .Where(p => p.TenantId == tenantId && p.NextEvaluationId == null && p.Matches.Any())
                .WhereIf(input.From.HasValue && input.To.HasValue, p => p.CreatedOnUtc >= input.From && p.CreatedOnUtc <= input.To)
                .WhereIf(input.SourceKindIds?.Length > 0, p => p.Matches.Any(m => input.SourceKindIds.Contains(m.SourceKindId)))
                .WhereIf(systemResult != MatchResult.Unknown, p => (int)p.SystemResult == (int)systemResult)
                .WhereIf(input.CreatedByIds?.Length > 0, p => input.CreatedByIds.Contains(p.CreatedById))
                .WhereIf(input.EvaluatedByIds?.Length > 0, p => input.EvaluatedByIds.Contains(p.EvaluatedById ?? 0))
                .WhereIf(!input.Filter.IsNullOrEmpty(), p => p.SearchedName.Contains(input.Filter) || p.SearchedDocument.Contains(input.Filter));

            var totalCount = await query.CountAsync();

            var entities = await query
                                .OrderBy(input.Sorting)
                                .PageBy(input)
                                .ToListAsync();

            // Like the user id lists, the source kinds are read tenant-wide, independent of the
            // page and filters.
            var sourceKindIds = await _evaluationMatchRepo.GetRegisteredSourceKindsAsync(tenantId);
            var createdByIds = await _evaluationRepo.GetCreatorUserIdsAsync(tenantId);
            var evaluatedByIds = await _evaluationRepo.GetEvaluatorUserIdsAsync(tenantId);

            return new EvaluationBySourceKindListOutput
            {
                SourceKindIds = sourceKindIds,
                CreatedByIds = createdByIds,
                EvaluatedByIds = evaluatedByIds,
                Evaluations = new PagedResultDto<EvaluationDto>(
                    totalCount,
                      ObjectMapper.Map<List<EvaluationDto>>(entities)
                )
            };
        }


        /// <summary>
        /// Has no unit-of-work attribute and does no tenant lookup, and it reads host source kinds
        /// by id, ordered by Legend. Ids with no matching row are dropped silently. A null or empty
        /// Ids array returns an empty list without touching the database.
        /// </summary>
        public async Task<ListResultDto<HostSourceKindDto>> GetSourceKindsWithIds(GetEntitiesWithIdsInput<int> input)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            if (input.Ids?.Length > 0)
            {
                var result = await cntx.HostSourceKinds.AsNoTracking()
                                            .Where(p => input.Ids.Contains(p.Id))
                                            .OrderBy(p => p.Legend)
                                            .ToListAsync();

                return new ListResultDto<HostSourceKindDto>(ObjectMapper.Map<List<HostSourceKindDto>>(result));
            }

            return new ListResultDto<HostSourceKindDto>(Array.Empty<HostSourceKindDto>());
        }


        /// <summary>
        /// Builds the PDF only from the posted input, with no database access, and loads the logo
        /// image from under the web root. The export runs synchronously, and the result is wrapped
        /// in a completed Task.
        /// </summary>
        [HttpPost]
        public Task<FileDto> GetEvaluationScreenDataAsPdf(LdiEvaluationInput input)
        {
            string strLogotipoPath = Path.Combine(_hostingEnvironment.WebRootPath, "Common", "Images", "peltafen-group.jpg");
            var exporter = new LdiEvaluationExporterService(LocalizationManager, strLogotipoPath);

            var file = new FileDto(L("Ldi.GetScreenDataAsPdf") + ".pdf", "application/pdf");
            _tempFileCacheManager.SetFile(file.FileToken, exporter.ExportToPdf(input));

            return Task.FromResult(file);
        }

        /// <summary>
        /// Loads every evaluation for the identification within the tenant, newest first. This
        /// includes chain members that have a next link, unlike the list endpoints.
        /// </summary>
        [UnitOfWork(TransactionScopeOption.Suppress, IsolationLevel.ReadUncommitted)]
        [HttpPost]
        public async Task<FileDto> GetEvaluationHistoryAsPdf(EvaluationHistoryInput input)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantIdOrCrash();

            var entities = await cntx.Evaluations
                .AsNoTracking()
                .Include(p => p.CreatedBy)
                .Include(p => p.EvaluatedBy)
                .Where(x => x.Identification == input.Identification && x.TenantId == tenantId)
                .OrderByDescending(x => x.CreatedOnUtc)
                .ToListAsync();

            // An identification with no evaluations raises the not-found error instead of
            // producing an empty PDF.
            if (entities.IsNullOrEmpty())
            {
                throw new UserFriendlyException(L("Ldi.Evaluation.NotFound"));
            }

            string strLogotipoPath = Path.Combine(_hostingEnvironment.WebRootPath, "Common", "Images", "peltafen-group.jpg");
            // The logo path goes to both the build model and the exporter.
            var buildModel = new EvaluationHistoryBuildModel(strLogotipoPath, input, entities);
            var exporter = new LdiEvaluationExporterService(LocalizationManager, strLogotipoPath);

            var file = new FileDto(L("Ldi.GetEvaluationHistoryAsPdf") + ".pdf", "application/pdf");
            _tempFileCacheManager.SetFile(file.FileToken, exporter.ExportEvaluationHistoryToPdf(buildModel));

            return file;
        }
    }
}

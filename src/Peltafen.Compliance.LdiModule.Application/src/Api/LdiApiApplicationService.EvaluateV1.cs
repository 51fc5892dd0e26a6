/*
 * Screens a submitted identification and its name, document and tax-id terms against the tenant's
 * watch-list sources, and records the outcome as the newest link of a per-identification
 * evaluation chain. A request passes through validation and the monthly limit check, then a lookup
 * of the chain head, and then either an early reply from a manual "no match" verdict or a search
 * followed by the writes. Reads go through the unit of work's DbContext, while the evaluation, its
 * CLOB row, the chain update and the hits are written through a separate SQL provider in one
 * transaction. A shared usage record collects status and durations from stopwatches and search
 * events and is registered in a finally block. Exceptions are handled in two layers: inner
 * handlers set the usage status and rethrow, and outer handlers turn the exception into an HTTP
 * response.
 */
using Abp.Domain.Entities;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.MultiTenancy;
using Abp.Web.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.Configuration;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.LdiModule.Api
{
    public partial class LdiApiApplicationService : LdiApplicationServiceBase, ILdiApiApplicationService
    {
        /// <summary>
        /// Screens a person or company against the tenant's watch-list sources using a saved search
        /// configuration. All request problems are collected and returned as one 400 response. A
        /// prior manual "no match" verdict for the same identification is returned without
        /// searching. Otherwise the evaluation, its search request and its hits are written in a
        /// single SQL transaction. A usage record is always written, whatever the outcome.
        /// </summary>
        [HttpPost("v1/Evaluate")]
        public async Task<ObjectResult> EvaluateV1Async([FromBody] EvaluationRequest request)
        {
            // Runs before any try block, so if it throws, no unit of work starts, no usage is
            // registered and the exception leaves the method.
            var tenantId = this.GetCurrentTenantIdOrCrash();
            // This value is stored as CreatedOnUtc of the new row, so every row written for this
            // request shares one timestamp.
            var evaluationDate = Abp.Timing.Clock.Now.Truncate();
            // Stays null when no chain head exists for the identification; the write phase reads
            // it again to link the chain and to compute each hit's result.
            Evaluation previousEvaluation = null;
            // Set either by the manual-negative branch or by the search; the write phase then
            // fills in its EvaluationId.
            EvaluationResponse response = null;
            // Null until the configuration name resolves; when it is still null after validation,
            // an error detail has been added for that case.
            SearchConfigurationDto configurationDto = null;
            // Starts as an empty array rather than null, so a missing configuration leaves a
            // zero-length value.
            var sources = Array.Empty<HostSourceDto>();
            // These converters apply only when the search terms are serialized into
            // EvaluationClobData; hits are serialized with default options.
            var writeOptions = new JsonSerializerOptions();
            // Applies to each HostSourceDto in the Sources array of the serialized search terms.
            writeOptions.Converters.Add(new HostSourceDtoReduceWriterJsonConverter());
            // Registered in the same options, so it takes effect wherever a HostSourceKindDto
            // appears in that object graph.
            writeOptions.Converters.Add(new HostSourceKindDtoReduceWriterJsonConverter());

            // Once the try below starts, this scope is completed in its finally, including after
            // the early reply and after errors.
            using (var uow = UnitOfWorkManager.Begin())
            {
                // Queries through this unit of work run under tenantId for the scope's duration;
                // the explicit TenantId conditions in the queries below restrict them as well.
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    // Used only for reads here; the reads written in this method use AsNoTracking
                    // or a count.
                    using (var context = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                    {
                        // Writes go through this separate provider and its own connection and
                        // transaction, not through the unit of work's DbContext. A rollback there
                        // does not touch the unit of work.
                        using var sqlServerQueryProvider = new SqlServerApi(GetDbConnection(tenantId));

                        // This try exists only for its finally, which completes the unit of work
                        // after the result has been chosen.
                        try
                        {
                            // Exceptions raised inside this block become HTTP results through the
                            // handlers at its end, so the caller gets a response object for them
                            // rather than an exception.
                            try
                            {
                                // Covers the tenant lookup, validation, search and writes, and
                                // stops in the usage finally just before registration to become
                                // OverallDuration.
                                var overallTimer = new Stopwatch();
                                overallTimer.Start();

                                // Index database name per tenant, e.g. tenancy "Acme" gives
                                // "ldi_acme". A null tenancy name gives just "ldi_".
                                var dbName = $"ldi_{(await _tenantManager.GetByIdAsync(tenantId)).TenancyName?.ToLower()}";
                                // StatusCode starts at 200 and changes only in the classifying
                                // handlers below, so both the early manual-negative reply and a
                                // normal success register 200.
                                var usage = new ServiceUsage
                                {
                                    Kind = LdiServiceKind.EvaluationsApiV1,
                                    Caller = $"{this.GetType().Name}.{nameof(EvaluateV1Async)}",
                                    UserId = AbpSession.UserId,
                                    TenantId = tenantId,
                                    StatusCode = StatusCodes.Status200OK
                                };

                                // If the search service raises these events during Search, they
                                // overwrite the preparation and process durations measured earlier
                                // in this method.
                                void OnSearchPreparationCompleted(object sender, StopwatchEventArgs args) => usage.PreparationDuration = args.ElapsedMilliseconds;
                                // Nothing else in the method sets GatewayDuration, so it keeps its
                                // initial value unless the search raises this event.
                                void OnSearchGatewayCompleted(object sender, StopwatchEventArgs args) => usage.GatewayDuration = args.ElapsedMilliseconds;
                                // The write phase later adds its own time on top of whatever value
                                // this handler leaves.
                                void OnSearchProcessCompleted(object sender, StopwatchEventArgs args) => usage.ProcessDuration = args.ElapsedMilliseconds;

                                // The finally of this try registers usage. A failure before it,
                                // such as in the tenant lookup for dbName, reaches the outer
                                // handlers without a usage record.
                                try
                                {
                                    // Classifies exceptions for the usage record only; every
                                    // handler rethrows, so the outer handlers still see the same
                                    // exception.
                                    try
                                    {
                                        // The first segment covers settings, sources, validation
                                        // and the monthly limit, and becomes PreparationDuration.
                                        var stepTimer = new Stopwatch();
                                        stepTimer.Start();

                                        // Loaded before validation; the base URI, credentials and
                                        // index name it holds are used later to build the search
                                        // service.
                                        var searchSettings = await GetElasticSearchSettingsAsync();
                                        // If this check throws, the classifying handlers record a
                                        // status by exception type before the outer handlers build
                                        // the response.
                                        EnsureElasticSearchSearchSettings(searchSettings);

                                        // Materialized once; the configured sources are later
                                        // matched against this list by Id only.
                                        var availableSources = GetAvailableSources(context, tenantId)
                                            .Select(x => ObjectMapper.Map<HostSourceDto>(x))
                                            .ToList();

                                        // Checked after settings and sources are loaded. The outer
                                        // handler turns this exception into a 400 with the
                                        // invalid-body message, and the usage record gets status
                                        // 400.
                                        if (request == null)
                                            throw new ArgumentNullException(nameof(request));

                                        // Details are accumulated so the caller sees every problem
                                        // in one response. The error is thrown only if at least
                                        // one detail was added.
                                        var error = new Error
                                        {
                                            Code = "BadRequest",
                                            Target = "api/ldi/v1/Evaluate",
                                            Message = L("Ldi.Api.BadRequest")
                                        };

                                        // Identification is stored on the evaluation and used to
                                        // find the previous one, so it is required and capped at
                                        // 256 characters.
                                        if (!request.Identification.IsPresent())
                                            error.Details.Add(new Error
                                            {
                                                Code = "MissingRequiredPropertyValue",
                                                Target = "api/ldi/v1/Evaluate",
                                                Message = L("Ldi.Api.EvaluateBadRequest.MissingIdentification")
                                            });
                                        else if (request.Identification.Length > 256)
                                            error.Details.Add(new Error()
                                            {
                                                Code = "InvalidIdentification",
                                                Target = "api/ldi/v1/Evaluate",
                                                Message = L("Ldi.Api.EvaluateBadRequest.IdentificationTooLong")
                                            });

                                        // A missing name skips the lookup entirely, so
                                        // configurationDto stays null and the checks that need a
                                        // configuration are skipped too.
                                        if (!request.ConfigurationName.IsPresent())
                                            error.Details.Add(new Error()
                                            {
                                                Code = "MissingRequiredPropertyValue",
                                                Target = "api/ldi/v1/Evaluate",
                                                Message = L("Ldi.Api.EvaluateBadRequest.MissingConfigurationName")
                                            });
                                        else
                                        {
                                            // Exact name match restricted to the current tenant;
                                            // the entity is read-only here.
                                            var searchConfigurationEntity = await context
                                                .SearchConfigurations
                                                .AsNoTracking()
                                                .FirstOrDefaultAsync(x =>
                                                    x.Name == request.ConfigurationName &&
                                                    x.TenantId == tenantId);

                                            // An unknown name produces two details: the not-found
                                            // message, then either the list of valid names or a
                                            // note that the tenant has none.
                                            if (searchConfigurationEntity == null)
                                            {
                                                // The requested name is appended in single quotes
                                                // directly after the localized text.
                                                error.Details.Add(new Error
                                                {
                                                    Code = "InvalidConfigurationName",
                                                    Target = "api/ldi/v1/Evaluate",
                                                    Message = $"{L("Ldi.Api.BadRequest.ConfigurationNotFound")}'{request.ConfigurationName}'"
                                                });

                                                // When the name is unknown, the tenant's
                                                // configuration names are listed in the error so the
                                                // caller can correct the request.
                                                var availableConfigurations = await context
                                                    .SearchConfigurations
                                                    .AsNoTracking()
                                                    .Where(entity => entity.TenantId == tenantId)
                                                    .ToListAsync();

                                                // For example, configurations named Default and
                                                // Strict give "'Default', 'Strict'" after the
                                                // localized prefix.
                                                if (availableConfigurations.Any())
                                                {
                                                    error.Details.Add(new Error
                                                    {
                                                        Code = "InvalidConfigurationName",
                                                        Target = "api/ldi/v1/Evaluate",
                                                        Message = $"{L("Ldi.Api.BadRequest.ConfigurationNotFound.AvailableSet")}{string.Join(", ", availableConfigurations.Select(x => $"'{x.Name}'"))}"
                                                    });
                                                }
                                                else
                                                {
                                                    // Sent when the tenant has no search configurations
                                                    // at all.
                                                    error.Details.Add(new Error
                                                    {
                                                        Code = "InvalidConfigurationName",
                                                        Target = "api/ldi/v1/Evaluate",
                                                        Message = L("Ldi.Api.BadRequest.ConfigurationNotFound.EmptySet")
                                                    });
                                                }
                                            }
                                            else
                                            {
                                                // Only set when the configuration exists. Every
                                                // later use of configurationDto relies on this,
                                                // because any other path adds an error detail and
                                                // throws before the search.
                                                configurationDto = ObjectMapper.Map<SearchConfigurationDto>(searchConfigurationEntity);
                                            }
                                        }

                                        // At least one search term is needed; otherwise there is
                                        // nothing to search.
                                        if (!request.Nombre.IsPresent() && !request.Documento.IsPresent() && !request.IdTributaria.IsPresent())
                                        {
                                            // Checked on the raw request values and independently
                                            // of the configuration checks, so it can add a detail
                                            // alongside theirs.
                                            error.Details.Add(new Error
                                            {
                                                Code = "MissingRequiredPropertyValue",
                                                Target = "api/ldi/v1/Evaluate",
                                                Message = L("Ldi.Api.BadRequest.EmptyTermsRequest")
                                            });
                                        }

                                        // With a missing or unknown configuration these checks are
                                        // skipped, and sources stays the empty array from its
                                        // declaration.
                                        if (configurationDto != null)
                                        {
                                            // The same flag is copied into the search terms, so
                                            // the search applies the same rule.
                                            if (configurationDto.RequireNameAndDocument)
                                            {
                                                // && binds tighter than ||, so this reads: name
                                                // missing, OR both document and tax id missing. Name
                                                // plus tax id passes; document alone fails.
                                                var hasMissingPropertyValues = !request.Nombre.IsPresent() ||
                                                                               !request.Documento.IsPresent() && !request.IdTributaria.IsPresent();

                                                // For example, Nombre with only IdTributaria set
                                                // gives false here; Documento alone without Nombre
                                                // gives true.
                                                if (hasMissingPropertyValues)
                                                {
                                                    // When no terms were sent at all, this detail
                                                    // appears together with the empty-terms detail.
                                                    error.Details.Add(new Error
                                                    {
                                                        Code = "MissingRequiredPropertyValue",
                                                        Target = "api/ldi/v1/Evaluate",
                                                        Message = L("Ldi.Api.BadRequest.RequireNameAndDocument")
                                                    });
                                                }
                                            }

                                            // Keeps only configured sources that are still
                                            // available to the tenant. If none remain, the request
                                            // is rejected rather than searching nothing.
                                            sources = configurationDto.Sources
                                                .Where(configurationSource =>
                                                    availableSources.Any(availableSource =>
                                                        configurationSource.Id == availableSource.Id)).ToArray();

                                            // For example, a configuration listing sources 3 and 7
                                            // while the tenant has only 3 available keeps source
                                            // 3; with neither available, the length is 0.
                                            if (sources.Length == 0)
                                            {
                                                error.Details.Add(new Error
                                                {
                                                    Code = "InvalidSearchConfigurationSources",
                                                    Target = "api/ldi/v1/Evaluate",
                                                    Message = L("Ldi.Api.InvalidSearchConfigurationSources")
                                                });
                                            }
                                        }

                                        // The feature value comes back as a string and is parsed
                                        // below.
                                        var monthlyEvaluationsLimit = await _featureChecker.GetValueAsync(tenantId,
                                            "Ldi.Limits.MaxMonthlyEvaluationsLimit");

                                        // A non-numeric, zero or negative limit value means no
                                        // monthly limit is enforced.
                                        var success = int.TryParse(monthlyEvaluationsLimit, out var monthlyLimit);

                                        // For example, "100" parses to 100 and enables the check,
                                        // while "0", "-1" or a non-number skip it.
                                        if (success && monthlyLimit > 0)
                                        {
                                            // Read only when a positive limit is set.
                                            var monthlyEvaluationsLimitAction = await _featureChecker.GetValueAsync(tenantId,
                                                "Ldi.Limits.MaxMonthlyEvaluationsAction");

                                            // Only this action blocks evaluations; any other
                                            // action value lets them through, even over the limit.
                                            if ("CancelEvaluationOnLimit".Equals(monthlyEvaluationsLimitAction))
                                            {
                                                // Month bounds, e.g. in March: from March 1 00:00:00
                                                // to March 31 23:59:59. They are built from
                                                // Clock.Now and compared with CreatedOnUtc.
                                                var firstOfMonth = new DateTime(Abp.Timing.Clock.Now.Year, Abp.Timing.Clock.Now.Month, 1);
                                                // AddMonths rolls over the year, so in December the
                                                // range ends on December 31 at 23:59:59.
                                                var lastOfMonth = firstOfMonth.AddMonths(1).AddSeconds(-1);

                                                // Only EvaluationsApiV1 rows count. A cached
                                                // manual-negative reply inserts no row, so it does
                                                // not count.
                                                var evaluationsCount = await context.Evaluations.CountAsync(x =>
                                                    x.CreatedOnUtc >= firstOfMonth &&
                                                    x.CreatedOnUtc <= lastOfMonth &&
                                                    x.ServiceKind == LdiServiceKind.EvaluationsApiV1 &&
                                                    x.TenantId == tenantId);

                                                // With a limit of 100, a request seeing 99 rows is
                                                // allowed and becomes the 100th; a request seeing
                                                // 100 is rejected.
                                                if (evaluationsCount >= monthlyLimit)
                                                {
                                                    // Added after the other details, so a rejected
                                                    // request lists it last.
                                                    error.Details.Add(new Error
                                                    {
                                                        Code = "EvaluationLimitReached",
                                                        Target = "api/ldi/v1/Evaluate",
                                                        Message = L("Ldi.Api.BadRequest.EvaluationLimitReached")
                                                    });
                                                }
                                            }
                                        }

                                        // Thrown before any search or write happens. The limit
                                        // check also applies to requests that would have been
                                        // answered from a prior verdict.
                                        if (error.Details.Count > 0)
                                            throw new BadRequestException(error);

                                        // The preparation segment ends here, after validation has
                                        // passed; a rejected request never reaches this line.
                                        stepTimer.Stop();
                                        usage.PreparationDuration = stepTimer.ElapsedMilliseconds;
                                        // Reset zeroes the elapsed time, so the next reading
                                        // covers only the chain lookup.
                                        stepTimer.Reset();
                                        stepTimer.Start();

                                        // The head of the chain for this identification is the row
                                        // with no NextEvaluationId, i.e. the latest evaluation.
                                        previousEvaluation = await context.Evaluations
                                            .AsNoTracking()
                                            .FirstOrDefaultAsync(entity =>
                                                entity.Identification == request.Identification.Trim() &&
                                                entity.NextEvaluationId == null &&
                                                entity.TenantId == tenantId);


                                        // Matches are loaded only here and only for an existing
                                        // chain head; the hit loop passes this object to
                                        // ComputeMatchEvaluationResult.
                                        if (previousEvaluation != null)
                                        {
                                            // Skips the match query when the stored count is zero.
                                            if (previousEvaluation.MatchCount == 0)
                                                previousEvaluation.Matches = new List<EvaluationMatch>();
                                            else
                                                previousEvaluation.Matches = await context.EvaluationMatches
                                                    .AsNoTracking()
                                                    .Where(x => x.EvaluationId == previousEvaluation.Id)
                                                    .ToListAsync();
                                        }

                                        // This reading covers only the chain lookup and the
                                        // loading of its matches.
                                        stepTimer.Stop();
                                        // Set directly here; the search's process event may
                                        // overwrite it, and the write phase then adds its own
                                        // time.
                                        usage.ProcessDuration = stepTimer.ElapsedMilliseconds;

                                        // A manual "no match" verdict is reused: no search runs
                                        // and no row is written. The finally block still records
                                        // usage with status 200.
                                        if (previousEvaluation != null &&
                                            previousEvaluation.EvaluationResult == EvaluationResultType.NotMatch)
                                        {
                                            // Reports the previous evaluation's id, so the caller
                                            // sees the evaluation the verdict belongs to rather
                                            // than a new one.
                                            response = new EvaluationResponse
                                            {
                                                IsMarkedNegative = true,
                                                EvaluationId = previousEvaluation.Id,
                                                SystemResult = MatchResult.ManualNegative,
                                                MatchCount = 0,
                                                MaxScore = 0,
                                                MinScore = 0,
                                                HasDocumentHits = false,
                                                Hits = Array.Empty<Hit>()
                                            };

                                            // Returning here still runs the usage and unit-of-work
                                            // finally blocks; no search service is built and
                                            // OpenConnection is never called.
                                            return new OkObjectResult(response);
                                        }

                                        // Terms are normalized here, and these normalized values
                                        // (not the raw request) are what get stored in the
                                        // Searched* columns.
                                        var searchTerms = new SourcesSearchTerms
                                        {
                                            Name = request.Nombre?.NormalizeNameForSearch(),
                                            Document = request.Documento?.NormalizeIdentificationForSearch(),
                                            IdTributaria = request.IdTributaria?.NormalizeIdentificationForSearch(),
                                            FactorSimilitud = configurationDto.FactorSimilitud,
                                            FactorSimilitudInverso = configurationDto.FactorSimilitudInverso,
                                            RequireNameAndDocument = configurationDto.RequireNameAndDocument,
                                            Sources = sources
                                        };

                                        // One service instance per request, built from the loaded
                                        // settings, the index name and the per-tenant dbName
                                        // computed above.
                                        var searchService = new ElasticSearchService(Logger, LocalizationManager, new ExternalServiceEndpoint
                                        {
                                            BaseUri = searchSettings.BaseUri,
                                            UserName = searchSettings.UserName,
                                            Password = searchSettings.Password
                                        }, searchSettings.IndexName, dbName);

                                        // The handlers are attached only for the duration of the
                                        // Search call and detached right after it.
                                        searchService.PreparationDuration += OnSearchPreparationCompleted;
                                        searchService.GatewayDuration += OnSearchGatewayCompleted;
                                        searchService.ProcessDuration += OnSearchProcessCompleted;

                                        // The call is synchronous, and the converter is built from
                                        // the same searchTerms object used for the search. If it
                                        // throws, the detach lines below are skipped, but the
                                        // service is local to this request.
                                        response = searchService.Search<EvaluationResponse, SourcesSearchResultConverter<EvaluationResponse>>(searchTerms,
                                            new SourcesSearchResultConverter<EvaluationResponse>(searchTerms));

                                        // Detached in the reverse order of attachment.
                                        searchService.ProcessDuration -= OnSearchProcessCompleted;
                                        searchService.GatewayDuration -= OnSearchGatewayCompleted;
                                        searchService.PreparationDuration -= OnSearchPreparationCompleted;

                                        // Reset discards the lookup segment, so only the write
                                        // time is added in the finally below.
                                        stepTimer.Reset();
                                        stepTimer.Start();

                                        try
                                        {
                                            // The evaluation, its CLOB data, the link from the
                                            // previous evaluation and all hits commit together or
                                            // not at all.
                                            sqlServerQueryProvider.OpenConnection();
                                            // Begun only after the connection opens; every command
                                            // below runs inside it until the commit.
                                            sqlServerQueryProvider.BeginTransaction();

                                            // A new statement is built for each table; the same
                                            // variable is reused for the CLOB row and the hits.
                                            var insertStatement = new InsertStatement(new DatabaseObject("Ldi", "Evaluation"));
                                            // The id for this row is read back by
                                            // ExecuteNonQueryAndGetId below.
                                            insertStatement.Columns.Add(new AutonumericColumn());
                                            // Links the new row back to the chain head found
                                            // earlier.
                                            if (previousEvaluation != null)
                                                insertStatement.Columns.Add(new SetColumn("PrevEvaluationId", DataType.Int64,
                                                    previousEvaluation.Id));
                                            // Written explicitly because these rows are inserted
                                            // through the SQL provider, not through the DbContext.
                                            insertStatement.Columns.Add(new SetColumn("TenantId", DataType.Int32, tenantId));
                                            // The monthly limit count compares CreatedOnUtc with
                                            // the month bounds, so this value decides which month
                                            // the row counts toward.
                                            insertStatement.Columns.Add(new SetColumn("CreatedOnUtc", DataType.DateTime,
                                                evaluationDate));
                                            // Throws if the session has no user. The catch-all
                                            // rolls back the transaction, and the request ends as
                                            // 500.
                                            insertStatement.Columns.Add(new SetColumn("CreatedById", DataType.Int64,
                                                AbpSession.UserId!.Value));
                                            // Stored as the enum member's name rather than its
                                            // number.
                                            insertStatement.Columns.Add(new SetColumn("ServiceKind", DataType.String,
                                                Enum.GetName(LdiServiceKind.EvaluationsApiV1)));
                                            // Trimmed the same way as in the chain lookup, so a
                                            // later request with " 123 " or "123" finds the row
                                            // stored as "123".
                                            insertStatement.Columns.Add(new SetColumn("Identification", DataType.String,
                                                request.Identification.Trim()));

                                            // Stored values are cut to 256 characters for the name
                                            // and 128 for the document and tax id.
                                            if (searchTerms.Name.IsPresent())
                                                insertStatement.Columns.Add(new SetColumn("SearchedName", DataType.String,
                                                    searchTerms.Name.Trim().Ellipse(maxLength: 256)));
                                            // An absent document leaves the column out of the
                                            // insert entirely.
                                            if (searchTerms.Document.IsPresent())
                                                insertStatement.Columns.Add(new SetColumn("SearchedDocument", DataType.String,
                                                    searchTerms.Document.Trim().Ellipse(maxLength: 128)));
                                            // Same rule as for the document column.
                                            if (searchTerms.IdTributaria.IsPresent())
                                                insertStatement.Columns.Add(new SetColumn("SearchedIdTributaria", DataType.String,
                                                    searchTerms.IdTributaria.Trim().Ellipse(maxLength: 128)));

                                            // Booleans are written as 1/0.
                                            insertStatement.Columns.Add(new SetColumn("IncludesOwnSources", DataType.Boolean,
                                                response.IncludesOwnSources ? 1 : 0));
                                            // Taken from the search response, not from the length
                                            // of the hits array.
                                            insertStatement.Columns.Add(new SetColumn("MatchCount", DataType.Int32,
                                                response.MatchCount));
                                            // Stored as the enum's numeric value, unlike
                                            // EvaluationResult and ServiceKind, which are stored
                                            // as names.
                                            insertStatement.Columns.Add(new SetColumn("SystemResult", DataType.Int32,
                                                (int)response.SystemResult));
                                            // A new evaluation starts Undefined, so it is not
                                            // treated as a manual "no match" until its result is
                                            // changed.
                                            insertStatement.Columns.Add(new SetColumn("EvaluationResult", DataType.String,
                                                Enum.GetName(EvaluationResultType.Undefined)));

                                            // The command is built only after the whole column
                                            // list is complete.
                                            var insertCommand = sqlServerQueryProvider.InsertCmdBuilder.BuildCommand(insertStatement);
                                            // This try only guarantees disposal; an exception from
                                            // execution still reaches the rollback handler.
                                            try
                                            {
                                                // The log message shows the identification as sent,
                                                // without the trim applied to the stored value.
                                                Logger.WriteCommand(insertCommand,
                                                    $"Inserting evaluation for: {request.Identification}");

                                                // The generated id is used by the CLOB row, the
                                                // chain update and every hit row, and it is returned
                                                // to the caller.
                                                response.EvaluationId = sqlServerQueryProvider.ExecuteNonQueryAndGetId<long>(insertCommand);
                                            }
                                            finally
                                            {
                                                insertCommand?.Dispose();
                                            }

                                            // One CLOB row per evaluation, keyed by the id just
                                            // returned.
                                            insertStatement = new InsertStatement(new DatabaseObject("Ldi", "EvaluationClobData"));
                                            insertStatement.Columns.Add(new SetColumn("TenantId", DataType.Int32, tenantId));
                                            insertStatement.Columns.Add(new SetColumn("EvaluationId", DataType.Int64,
                                                response.EvaluationId));
                                            // Serializes the normalized terms, the similarity
                                            // factors, the name-and-document flag and the filtered
                                            // sources, using the converters registered at the top.
                                            insertStatement.Columns.Add(new SetColumn("SerializedSourcesSearchRequest", DataType.String,
                                                JsonSerializer.Serialize(searchTerms, writeOptions)));

                                            var insertClobCommand = sqlServerQueryProvider.InsertCmdBuilder.BuildCommand(insertStatement);
                                            try
                                            {
                                                Logger.WriteCommand(insertClobCommand,
                                                    $"Inserting CLOB data for evaluation: {response.EvaluationId}");

                                                // Runs inside the same transaction, so a failure
                                                // here also undoes the evaluation insert.
                                                sqlServerQueryProvider.ExecuteNonQuery(insertClobCommand);
                                            }
                                            finally
                                            {
                                                insertClobCommand?.Dispose();
                                            }

                                            // Setting NextEvaluationId on the old row makes the
                                            // new row the only chain head, so the next lookup
                                            // finds it.
                                            if (previousEvaluation != null)
                                            {
                                                // Runs only when a chain head existed; the first
                                                // evaluation for an identification needs no update.
                                                var updateStatement = new UpdateStatement(new DatabaseObject("Ldi", "Evaluation"));
                                                updateStatement.Columns.Add(new SetColumn("NextEvaluationId", DataType.Int64,
                                                    response.EvaluationId));
                                                // The old row is matched by Id alone.
                                                updateStatement.WhereConditions.Add(new SearchCondition(new ValuePredicate(
                                                    new PredicateColumn("Id", DataType.Int64), ComparisonOperator.Equal,
                                                    previousEvaluation.Id)));

                                                var updateCommand = sqlServerQueryProvider.UpdateCmdBuilder.BuildCommand(updateStatement);
                                                try
                                                {
                                                    Logger.WriteCommand(updateCommand, "Updating previous evaluation reference");

                                                    sqlServerQueryProvider.ExecuteNonQuery(updateCommand);
                                                }
                                                finally
                                                {
                                                    updateCommand?.Dispose();
                                                }
                                            }

                                            // False for both a null and an empty Hits array, so an
                                            // evaluation without hits writes nothing here.
                                            if (response.Hits?.Length > 0)
                                            {
                                                Logger.Debug($"EvaluateV1Async - Inserting {response.Hits.Length} evaluation hits...");

                                                // Each hit becomes its own insert command and round
                                                // trip, all within the open transaction.
                                                for (var i = 0; i < response.Hits.Length; i++)
                                                {
                                                    var item = response.Hits[i];

                                                    // A fresh statement per hit, so no columns from the
                                                    // previous hit carry over.
                                                    insertStatement = new InsertStatement(new DatabaseObject("Ldi", "EvaluationMatch"));

                                                    insertStatement.Columns.Add(new SetColumn("TenantId", DataType.Int32, tenantId));
                                                    // Every hit row points at the evaluation inserted
                                                    // above.
                                                    insertStatement.Columns.Add(new SetColumn("EvaluationId", DataType.Int64, response.EvaluationId));
                                                    // Each hit's result is derived from the previous
                                                    // evaluation, which may be null when this is the
                                                    // first one.
                                                    insertStatement.Columns.Add(new SetColumn("EvaluationResult", DataType.String, Enum.GetName(
                                                        ComputeMatchEvaluationResult(previousEvaluation, item))));


                                                    insertStatement.Columns.Add(new SetColumn("Score", DataType.Int32, item.Score));
                                                    insertStatement.Columns.Add(new SetColumn("IsDocumentMatch", DataType.Boolean, item.IsDocumentMatch ? 1 : 0));
                                                    // The source id and its kind are both taken from the
                                                    // hit's Fuente object.
                                                    insertStatement.Columns.Add(new SetColumn("SourceId", DataType.Int32, item.Fuente.Id));
                                                    insertStatement.Columns.Add(new SetColumn("SourceKindId", DataType.Int32, item.Fuente.KindId));
                                                    insertStatement.Columns.Add(new SetColumn("Name", DataType.String, item.Nombre));

                                                    // Document and IdTributaria are left out of the
                                                    // insert when the hit has none, while Name is always
                                                    // written.
                                                    if (item.Documento.IsPresent())
                                                        insertStatement.Columns.Add(new SetColumn("Document", DataType.String, item.Documento));

                                                    if (item.IdTributaria.IsPresent())
                                                        insertStatement.Columns.Add(new SetColumn("IdTributaria", DataType.String, item.IdTributaria));

                                                    // The full hit is kept as JSON with default
                                                    // serializer options, without the converters used
                                                    // for the CLOB row.
                                                    insertStatement.Columns.Add(new SetColumn("SerializedResponseDocument", DataType.String,
                                                        JsonSerializer.Serialize(item)));

                                                    var insertHitCommand = sqlServerQueryProvider.InsertCmdBuilder.BuildCommand(insertStatement);
                                                    try
                                                    {
                                                        Logger.WriteCommand(insertHitCommand, "Inserting evaluation hit");

                                                        sqlServerQueryProvider.ExecuteNonQuery(insertHitCommand);
                                                    }
                                                    finally
                                                    {
                                                        insertHitCommand?.Dispose();
                                                    }
                                                }
                                            }

                                            // Reached only after the evaluation insert, the CLOB
                                            // insert, the chain update and every hit insert have
                                            // succeeded.
                                            sqlServerQueryProvider.CommitTransaction();
                                        }
                                        catch(Exception)
                                        {
                                            // Any failure in the write phase, including the
                                            // missing-user case and serialization errors, undoes
                                            // every row written so far.
                                            sqlServerQueryProvider.RollbackTransaction();
                                            // Rethrown unchanged so the classifying handlers can
                                            // record the status.
                                            throw;
                                        }
                                        finally
                                        {
                                            // Runs after either the commit or the rollback, so the
                                            // connection closes on both paths.
                                            sqlServerQueryProvider.CloseConnection();
                                            stepTimer.Stop();
                                            // Adds the write time to the process duration,
                                            // whatever the search events left there. Runs on
                                            // success and on failure.
                                            usage.ProcessDuration += stepTimer.ElapsedMilliseconds; 
                                        }
                                    }
                                    catch (ArgumentNullException nullArgumentEx)
                                    {
                                        // These handlers only record the status for usage and
                                        // rethrow. The outer handlers build the HTTP response.
                                        usage.StatusCode = StatusCodes.Status400BadRequest;
                                        // The outer handler answers with 400 as well, matching the
                                        // value recorded here.
                                        throw;
                                    }
                                    catch (StatusCodeException statusCodeEx)
                                    {
                                        // A StatusCodeException keeps its own status in the usage
                                        // record, the same code the outer handler returns.
                                        usage.StatusCode = statusCodeEx.StatusCode;
                                        throw;
                                    }
                                    catch(Exception ex)
                                    {
                                        // Any other exception, such as a failed search or insert,
                                        // is recorded as 500.
                                        usage.StatusCode = 500;
                                        throw;
                                    }
                                }
                                finally
                                {
                                    // Runs on every path, including the early manual-negative
                                    // return and failures, so each call is registered.
                                    overallTimer.Stop();
                                    usage.OverallDuration = overallTimer.ElapsedMilliseconds;

                                    // If registration itself throws, that exception replaces any
                                    // pending one, and the outer handlers answer with it.
                                    await RegisterServiceUsageAsync(usage);
                                }

                                // Reached only after a successful search and commit; the response
                                // then carries the new EvaluationId.
                                return new OkObjectResult(response);
                            }
                            catch (ArgumentNullException nullArgEx)
                            {
                                // The exception is only logged; the caller gets a generic
                                // localized message rather than the parameter name.
                                Logger.Warn($"{nameof(EvaluateV1Async)} failed with ArgumentNullException", nullArgEx);

                                // Returns status 400 with the invalid-body message, the same
                                // status the usage record received.
                                return BadRequest("api/ldi/v1/Evaluate", L("Ldi.InvalidRequestBody"));
                            }
                            catch(StatusCodeException statusCodeEx)
                            {
                                Logger.Warn($"{nameof(EvaluateV1Async)} failed with StatusCodeException", statusCodeEx);

                                // The body is the Error object the exception carries, and the
                                // status is the exception's own code.
                                return new ObjectResult(statusCodeEx.Error)
                                    { StatusCode = statusCodeEx.StatusCode };
                            }
                            catch (Exception ex)
                            {
                                Logger.Error($"{nameof(EvaluateV1Async)} failed!", ex);

                                // The caller gets a 500 response built from the exception; the
                                // usage record already holds status 500.
                                return InternalServerError(ex, "api/ldi/v1/Evaluate");
                            }
                        }
                        finally
                        {
                            // The unit of work is completed even after a failure. SQL rollback is
                            // handled separately above.
                            await uow.CompleteAsync();
                        }
                    }
                }
            }
        }
    }
}

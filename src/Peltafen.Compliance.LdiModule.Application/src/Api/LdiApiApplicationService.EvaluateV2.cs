/*
 * Handles an evaluation request: it validates the request, looks up the latest evaluation for the
 * same identification, runs a search over the configured sources, and stores the outcome as a new
 * evaluation with its hits. Validation gathers every problem into one error, which is thrown once
 * after all checks so the caller sees them together. Reads go through the unit-of-work context,
 * while every write goes through a separate SQL connection inside one explicit transaction. Once
 * the tenant is loaded, a ServiceUsage record is built and registered in a finally block with the
 * status code and timings. Timings come from local stopwatches and from events raised by the
 * search service. Exceptions are turned into HTTP results by the outer catch blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Timing;
using Abp.Web.Models;
using Castle.Core.Logging;
using Peltafen.Compliance.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.Configuration;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.LdiModule.Settings;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.SettingsModels;
using Peltafen.Compliance.LdiModule;
using Peltafen.Compliance;
using Microsoft.Extensions.Primitives;

namespace Peltafen.Compliance.LdiModule.Api
{
    public partial class LdiApiApplicationService : LdiApplicationServiceBase, ILdiApiApplicationService
    {
        [ApiKeyAuthorized((long) Features.Ldi.WsServices)]
        [HttpPost("v2/Evaluate")]
        public async Task<ObjectResult> EvaluateV2Async([FromBody] EvaluationRequest request)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // Captured once at entry so the stored CreatedOnUtc reflects when the request arrived,
            // not when the insert ran.
            var creationTimestamp = Clock.Now.Truncate();
            // Declared outside the try blocks because the response is returned after the usage
            // finally block, and the persistence steps need previousEvaluation.
            Evaluation previousEvaluation = null;
            EvaluationResponse sourcesResponse = null;
            SearchConfigurationDto searchConfiguration = null;
            // Starts empty and is replaced only when a configuration is found, so the later source
            // checks never see null.
            HostSourceDto[] searchSources = Array.Empty<HostSourceDto>();
            // These options with the reduce-writer converters are used only to serialize the
            // search request into the CLOB row; hits are serialized with default options.
            var serializerOptions = new JsonSerializerOptions();
            serializerOptions.Converters.Add(new HostSourceDtoReduceWriterJsonConverter());
            serializerOptions.Converters.Add(new HostSourceKindDtoReduceWriterJsonConverter());
            // The unit of work, tenant filter and context are disposed at the end of the method,
            // after the finally block below has completed the unit of work.
            using var uow = UnitOfWorkManager.Begin();
            using var uowDataFilter = UnitOfWorkManager.Current.SetTenantId(tenantId);
            using var context = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            // A separate connection for the tenant, used for every insert and update so they share
            // one explicit transaction independent of the EF context.
            using var cmdBuilder = new Peltafen.Compliance.Data.Query.SqlServerApi(GetDbConnection(tenantId));

            // Completes the unit of work even when an error result is returned; in this method the
            // EF context is only used for reads.
            try
            {
                try
                {
                    var overallWatch = new Stopwatch();
                    overallWatch.Start();
                    var tenant = await _tenantManager.GetByIdAsync(tenantId);
                    // The search index database name comes from the lower-cased tenancy name, e.g.
                    // tenancy "North" gives "ldi_north"; a null tenancy name gives just "ldi_".
                    var databaseName = $"ldi_{tenant.TenancyName?.ToLower()}";
                    // StatusCode starts at 200 and is overwritten by the inner catch blocks before
                    // the usage record is registered.
                    var usage = new ServiceUsage
                    {
                        Kind = LdiServiceKind.EvaluateV2,
                        Caller = $"{GetType().Name}.EvaluateV2Async",
                        UserId = AbpSession.UserId,
                        TenantId = tenantId,
                        StatusCode = 200
                    };
                    // These handlers wrap local functions that capture usage, so durations the
                    // search service reports are added to this same record; the same instances are
                    // subscribed and later unsubscribed.
                    var prepStopwatchHandler = new StopwatchEventHandler(OnPrepStopwatch);
                    var gatewayStopwatchHandler = new StopwatchEventHandler(OnGatewayStopwatch);
                    var procStopwatchHandler = new StopwatchEventHandler(OnProcessStopwatch);
                    // The finally below registers usage on both success and failure, after the
                    // inner catches have set the status code.
                    try
                    {
                        try
                        {
                            // Times the preparation phase: settings, available sources, validation
                            // and the monthly limit check.
                            var watch = new Stopwatch();
                            watch.Start();
                            var elasticSearchSettings = await GetElasticSearchSettingsAsync();
                            EnsureElasticSearchSearchSettings(elasticSearchSettings);

                            // Sources the tenant may use, mapped to DTOs; configured sources are
                            // later filtered against these by kind code. This lookup and the
                            // settings check run before the null-body check.
                            var sources = GetAvailableSources(context, tenantId).Select(x => ObjectMapper.Map<HostSourceDto>(x)).ToList();
                            // A null body leads to status 400 in usage and to a BadRequest result
                            // with the invalid-body message from the outer catch.
                            if (request == null)
                            {
                                throw new ArgumentNullException(nameof(request));
                            }

                            // Container for all validation problems; each check appends a detail,
                            // and the error is thrown only if at least one detail exists.
                            var error = new Error
                            {
                                Code = "BadRequest",
                                Target = "api/ldi/v2/Evaluate",
                                Message = L("Ldi.Api.BadRequest")
                            };

                            // Missing and too-long are exclusive outcomes; length is measured
                            // before trimming, so 257 characters including spaces is rejected.
                            if (!request.Identification.IsPresent())
                            {
                                error.Details.Add(new Error
                                {
                                    Code = "MissingRequiredPropertyValue",
                                    Target = "api/ldi/v2/Evaluate",
                                    Message = L("Ldi.Api.EvaluateBadRequest.MissingIdentification")
                                });
                            }
                            else if (request.Identification.Length > 256)
                            {
                                error.Details.Add(new Error
                                {
                                    Code = "InvalidIdentification",
                                    Target = "api/ldi/v2/Evaluate",
                                    Message = L("Ldi.Api.EvaluateBadRequest.IdentificationTooLong")
                                });
                            }

                            // The configuration is looked up only when a name is given; an unknown
                            // name adds a detail and leaves searchConfiguration null.
                            if (!request.ConfigurationName.IsPresent())
                            {
                                error.Details.Add(new Error
                                {
                                    Code = "MissingRequiredPropertyValue",
                                    Target = "api/ldi/v2/Evaluate",
                                    Message = L("Ldi.Api.EvaluateBadRequest.MissingConfigurationName")
                                });
                            }
                            else
                            {
                                // Exact name match scoped to the current tenant; untracked because
                                // the entity is only mapped to a DTO.
                                var searchConfigurationEntity = await context.SearchConfigurations
                                    .AsNoTracking()
                                    .FirstOrDefaultAsync<SearchConfiguration>(x => x.Name == request.ConfigurationName &&
                                                                              x.TenantId == tenantId);
                                if (searchConfigurationEntity == null)
                                {
                                    error.Details.Add(new Error
                                    {
                                        Code = "InvalidConfigurationName",
                                        Target = "api/ldi/v2/Evaluate",
                                        Message = $"{L("Ldi.Api.BadRequest.ConfigurationNotFound")}'{request.ConfigurationName}'"
                                    });
                                    // On a miss, all of the tenant's configuration names are
                                    // listed to help the caller, e.g. "'Default', 'Strict'", or an
                                    // empty-set message if there are none.
                                    var allConfigurations = await context.SearchConfigurations
                                        .AsNoTracking()
                                        .Where(entity => entity.TenantId == tenantId)
                                        .ToListAsync();
                                    if (allConfigurations.Any())
                                    {
                                        error.Details.Add(new Error
                                        {
                                            Code = "InvalidConfigurationName",
                                            Target = "api/ldi/v2/Evaluate",
                                            Message =
                                                $"{L("Ldi.Api.BadRequest.ConfigurationNotFound.AvailableSet")}{string.Join(", ", allConfigurations.Select(x => $"'{x.Name}'"))}"
                                        });
                                    }
                                    else
                                    {
                                        error.Details.Add(new Error
                                        {
                                            Code = "InvalidConfigurationName",
                                            Target = "api/ldi/v2/Evaluate",
                                            Message = L("Ldi.Api.BadRequest.ConfigurationNotFound.EmptySet")
                                        });
                                    }
                                }
                                else
                                {
                                    // Set only on a successful lookup; the code after validation
                                    // relies on it being non-null, which holds because every null
                                    // path adds a detail and throws.
                                    searchConfiguration =
                                        ObjectMapper.Map<SearchConfigurationDto>(searchConfigurationEntity);
                                }
                            }

                            // At least one search term must be present: name, document or tax id.
                            if (!request.Nombre.IsPresent() &&
                                !request.Documento.IsPresent() &&
                                !request.IdTributaria.IsPresent())
                            {
                                error.Details.Add(new Error
                                {
                                    Code = "MissingRequiredPropertyValue",
                                    Target = "api/ldi/v2/Evaluate",
                                    Message = L("Ldi.Api.BadRequest.EmptyTermsRequest")
                                });
                            }

                            // Configuration-dependent checks are skipped when the lookup failed,
                            // since that failure is already reported.
                            if (searchConfiguration != null)
                            {
                                // With RequireNameAndDocument, a name plus either a document or a
                                // tax id is needed: name only fails, document only fails, name
                                // with tax id passes.
                                if (searchConfiguration.RequireNameAndDocument &&
                                    (!request.Nombre.IsPresent() ||
                                     (!request.Documento.IsPresent() &&
                                      !request.IdTributaria.IsPresent())))
                                {
                                    error.Details.Add(new Error
                                    {
                                        Code = "MissingRequiredPropertyValue",
                                        Target = "api/ldi/v2/Evaluate",
                                        Message = L("Ldi.Api.BadRequest.RequireNameAndDocument")
                                    });
                                }

                                // Keeps only configured sources whose kind code matches an
                                // available source; two null codes also compare equal here.
                                searchSources = searchConfiguration
                                    .Sources
                                    .Where(x => sources.Any(s => s.Kind?.Code == x.Kind?.Code))
                                    .ToArray();
                                // A configuration whose sources are all unavailable to the tenant
                                // is rejected instead of searching nothing.
                                if (searchSources.Length == 0)
                                {
                                    error.Details.Add(new Error
                                    {
                                        Code = "InvalidSearchConfigurationSources",
                                        Target = "api/ldi/v2/Evaluate",
                                        Message = L("Ldi.Api.InvalidSearchConfigurationSources")
                                    });
                                }
                            }

                            // Limits
                            // Note: We could use _featureChecker.IsEnabled (which internally checks if value is bool type) if we didn't need the integer feature
                            var maxEvaluations = await _featureChecker.GetValueAsync(tenantId, "Ldi.Limits.MaxMonthlyEvaluationsLimit");
                            // A value that is missing, non-numeric, zero or negative means no
                            // monthly limit is enforced.
                            if (int.TryParse(maxEvaluations, out var limit) &&
                                limit > 0)
                            {
                                var action = await _featureChecker.GetValueAsync(tenantId, "Ldi.Limits.MaxMonthlyEvaluationsAction");
                                // Only the CancelEvaluationOnLimit action blocks the request; any
                                // other action value lets it continue.
                                if ("CancelEvaluationOnLimit".Equals(action))
                                {
                                    // Window from midnight on the first day of the current month
                                    // to one second before the next month starts, based on
                                    // Clock.Now and compared with CreatedOnUtc.
                                    var from = new DateTime(Clock.Now.Year, Clock.Now.Month, 1);
                                    var to = from.AddMonths(1).AddSeconds(-1);
                                    // Counts only this tenant's EvaluateV2 evaluations in the
                                    // window; with a limit of 100, the request is rejected once
                                    // 100 already exist.
                                    var evaluationsCount =
                                        await context.Evaluations
                                            .CountAsync(x => x.CreatedOnUtc >= @from &&
                                                             x.CreatedOnUtc <= to &&
                                                             x.ServiceKind == LdiServiceKind.EvaluateV2 &&
                                                             x.TenantId == tenantId);
                                    if (evaluationsCount >= limit)
                                    {
                                        error.Details.Add(new Error
                                        {
                                            Code = "EvaluationLimitReached",
                                            Target = "api/ldi/v2/Evaluate",
                                            Message = L("Ldi.Api.BadRequest.EvaluationLimitReached")
                                        });
                                    }
                                }
                            }

                            // Throw Bad Request error if needed
                            if (error.Details.Count > 0)
                            {
                                // Thrown only after all checks so the error lists every problem
                                // found.
                                throw new BadRequestException(error);
                            }

                            // Preparation time is stored, then the same stopwatch is reset to time
                            // the previous-evaluation lookup.
                            watch.Stop();
                            usage.PreparationDuration = watch.ElapsedMilliseconds;
                            watch.Reset();
                            watch.Start();

                            // Evaluations for one identification form a chain through
                            // PrevEvaluationId and NextEvaluationId; the latest is the one with no
                            // next link. The identification is trimmed to match how it is stored.
                            previousEvaluation = await context.Evaluations
                                .AsNoTracking()
                                .FirstOrDefaultAsync(entity => entity.Identification == request.Identification.Trim() &&
                                                               entity.NextEvaluationId == null &&
                                                               entity.TenantId == tenantId);
                            if (previousEvaluation != null)
                            {
                                // With a zero match count the match query is skipped and an empty
                                // list is used instead.
                                if (previousEvaluation.MatchCount == 0)
                                {
                                    previousEvaluation.Matches = new List<EvaluationMatch>();
                                }
                                else
                                {
                                    previousEvaluation.Matches = await context.EvaluationMatches
                                        .AsNoTracking()
                                        .Where(x => x.EvaluationId == previousEvaluation.Id)
                                        .ToListAsync();
                                }
                            }

                            // ProcessDuration is assigned here; search events and the persistence
                            // phase add to it later.
                            watch.Stop();
                            usage.ProcessDuration = watch.ElapsedMilliseconds;

                            // If the latest evaluation was marked negative, the previous
                            // evaluation's id is returned with no search and nothing stored, while
                            // the finally block still registers usage with status 200.
                            if (previousEvaluation != null &&
                                previousEvaluation.EvaluationResult == EvaluationResultType.Negative)
                            {
                                return new OkObjectResult(new EvaluationResponse
                                {
                                    IsMarkedNegative = true,
                                    EvaluationId = previousEvaluation.Id,
                                    SystemResult = MatchResult.MarkedNegative,
                                    MatchCount = 0,
                                    MaxScore = 0,
                                    MinScore = 0,
                                    HasDocumentHits = false,
                                    Hits = Array.Empty<Hit>()
                                });
                            }

                            // Terms are normalized before searching and stored in that form;
                            // searchConfiguration is non-null here because validation passed.
                            var searchRequest = new SourcesSearchTerms
                            {
                                Name = request.Nombre?.NormalizeNameForSearch(),
                                Document = request.Documento?.NormalizeIdentificationForSearch(),
                                IdTributaria = request.IdTributaria?.NormalizeIdentificationForSearch(),
                                FactorSimilitud = searchConfiguration.FactorSimilitud,
                                FactorSimilitudInverso = searchConfiguration.FactorSimilitudInverso,
                                RequireNameAndDocument = searchConfiguration.RequireNameAndDocument,
                                Sources = searchSources
                            };

                            // A search service is created per request with the settings checked
                            // above and the tenant-specific database name.
                            var search = new ElasticSearchService(Logger,
                                LocalizationManager,
                                new ExternalServiceEndpoint
                                {
                                    BaseUri = elasticSearchSettings.BaseUri,
                                    UserName = elasticSearchSettings.UserName,
                                    Password = elasticSearchSettings.Password
                                },
                                elasticSearchSettings.IndexName,
                                databaseName);
                            // Subscribed only around the search call so its reported durations are
                            // added into usage.
                            search.PreparationDuration += prepStopwatchHandler;
                            search.GatewayDuration += gatewayStopwatchHandler;
                            search.ProcessDuration += procStopwatchHandler;

                            // Synchronous search; the converter builds the EvaluationResponse from
                            // the raw results using the same search terms.
                            sourcesResponse = search.Search<EvaluationResponse, SourcesSearchResultConverter<EvaluationResponse>>(
                                searchRequest,
                                new SourcesSearchResultConverter<EvaluationResponse>(searchRequest));

                            search.ProcessDuration -= procStopwatchHandler;
                            search.GatewayDuration -= gatewayStopwatchHandler;
                            search.PreparationDuration -= prepStopwatchHandler;

                            // Times the persistence phase, added to ProcessDuration in the finally
                            // below.
                            watch.Reset();
                            watch.Start();
                            try
                            {
                                try
                                {
                                    // The evaluation row, its CLOB row, the update of the previous
                                    // evaluation and all hit rows commit together or roll back
                                    // together.
                                    cmdBuilder.OpenConnection();
                                    cmdBuilder.BeginTransaction();

                                    var insert = new InsertStatement(new DatabaseObject("Ldi", "Evaluation", null));
                                    insert.Columns.Add(new AutonumericColumn());
                                    if (previousEvaluation != null)
                                    {
                                        // Links the new row back to the chain's previous latest
                                        // evaluation when there is one.
                                        insert.Columns.Add(new SetColumn("PrevEvaluationId", DataType.BigInt, previousEvaluation.Id, null));
                                    }

                                    insert.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId, null));
                                    insert.Columns.Add(new SetColumn("CreatedOnUtc", DataType.DateTime, creationTimestamp, null));
                                    insert.Columns.Add(new SetColumn("CreatedById", DataType.BigInt, AbpSession.UserId.Value, null));
                                    insert.Columns.Add(new SetColumn("ServiceKind", DataType.NVarChar, Enum.GetName(LdiServiceKind.EvaluateV2), null));
                                    insert.Columns.Add(new SetColumn("Identification", DataType.NVarChar, request.Identification.Trim(), null));
                                    // Optional search columns are added only when a value is
                                    // present; otherwise they are left out of the insert entirely.
                                    if (searchRequest.Name.IsPresent())
                                    {
                                        insert.Columns.Add(new SetColumn("SearchedName", DataType.NVarChar, searchRequest.Name.Trim().Ellipse(256), null));
                                    }

                                    if (searchRequest.Document.IsPresent())
                                    {
                                        insert.Columns.Add(new SetColumn("SearchedDocument", DataType.NVarChar, searchRequest.Document.Trim().Ellipse(128), null));
                                    }

                                    if (searchRequest.IdTributaria.IsPresent())
                                    {
                                        insert.Columns.Add(new SetColumn("SearchedIdTributaria", DataType.NVarChar, searchRequest.IdTributaria.Trim().Ellipse(128), null));
                                    }

                                    insert.Columns.Add(new SetColumn("IncludesOwnSources", DataType.Bit, sourcesResponse.IncludesOwnSources ? 1 : 0, null));
                                    insert.Columns.Add(new SetColumn("MatchCount", DataType.Int, sourcesResponse.MatchCount, null));
                                    insert.Columns.Add(new SetColumn("SystemResult", DataType.Int, (int) sourcesResponse.SystemResult, null));
                                    // Every new evaluation starts as Pending, whatever the system
                                    // result.
                                    insert.Columns.Add(new SetColumn("EvaluationResult", DataType.NVarChar, Enum.GetName(EvaluationResultType.Pending), null));
                                    using (var command = cmdBuilder.InsertCmdBuilder.BuildCommand(insert))
                                    {
                                        Logger.WriteCommand(command, $"Inserting evaluation for: {request.Identification}", LogSeverity.Debug);
                                        // The generated id is written into the response and used
                                        // as the key for the CLOB row, the previous-row update and
                                        // every hit row.
                                        sourcesResponse.EvaluationId = cmdBuilder.ExecuteNonQueryAndGetId<long>(command);
                                    }

                                    insert = new InsertStatement(new DatabaseObject("Ldi", "EvaluationClobData", null));
                                    insert.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId, null));
                                    insert.Columns.Add(new SetColumn("EvaluationId", DataType.BigInt, sourcesResponse.EvaluationId, null));
                                    // Stores the full search request, sources included, serialized
                                    // with the reduce-writer converters.
                                    insert.Columns.Add(new SetColumn("SerializedSourcesSearchRequest", DataType.NVarChar, JsonSerializer.Serialize(searchRequest, serializerOptions), null));
                                    using (var command = cmdBuilder.InsertCmdBuilder.BuildCommand(insert))
                                    {
                                        Logger.WriteCommand(command, $"Inserting CLOB data for evaluation: {sourcesResponse.EvaluationId}", LogSeverity.Debug);
                                        cmdBuilder.ExecuteNonQuery(command);
                                    }

                                    // Pointing the old latest row at the new one makes the lookup
                                    // of the latest evaluation find this new row next time.
                                    if (previousEvaluation != null)
                                    {
                                        var update = new UpdateStatement(new DatabaseObject("Ldi", "Evaluation", null));
                                        update.Columns.Add(new SetColumn("NextEvaluationId", DataType.BigInt, sourcesResponse.EvaluationId, null));
                                        update.WhereConditions.Add(new SearchCondition(new Predicate[]
                                        {
                                            new ValuePredicate(new PredicateColumn("Id", DataType.BigInt, null, null),
                                                ComparisonOperator.Equal,
                                                previousEvaluation.Id,
                                                true,
                                                false)
                                        }));
                                        using (var command = cmdBuilder.UpdateCmdBuilder.BuildCommand(update))
                                        {
                                            Logger.WriteCommand(command, "Updating previous evaluation reference", LogSeverity.Debug);
                                            cmdBuilder.ExecuteNonQuery(command);
                                        }
                                    }

                                    // One EvaluationMatch row is written per hit; no hits means no
                                    // match rows.
                                    if (sourcesResponse.Hits != null && sourcesResponse.Hits.Length != 0)
                                    {
                                        Logger.Debug($"EvaluateV2Async - Inserting {sourcesResponse.Hits.Length} evaluation hits...");
                                        for (var i = 0; i < sourcesResponse.Hits.Length; i++)
                                        {
                                            var hit = sourcesResponse.Hits[i];
                                            insert = new InsertStatement(new DatabaseObject("Ldi", "EvaluationMatch", null));
                                            insert.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId, null));
                                            insert.Columns.Add(new SetColumn("EvaluationId", DataType.BigInt, sourcesResponse.EvaluationId, null));
                                            // The per-hit result is computed from the hit and
                                            // previousEvaluation, which may be null; when present,
                                            // it has its matches loaded above.
                                            insert.Columns.Add(new SetColumn("EvaluationResult", DataType.NVarChar, Enum.GetName(ComputeMatchEvaluationResult(previousEvaluation, hit)), null));
                                            insert.Columns.Add(new SetColumn("Score", DataType.Int, hit.Score, null));
                                            insert.Columns.Add(new SetColumn("IsDocumentMatch", DataType.Bit, hit.IsDocumentMatch ? 1 : 0, null));
                                            insert.Columns.Add(new SetColumn("SourceId", DataType.Int, hit.Fuente.Id, null));
                                            insert.Columns.Add(new SetColumn("SourceKindId", DataType.Int, hit.Fuente.KindId, null));
                                            insert.Columns.Add(new SetColumn("Name", DataType.NVarChar, hit.Nombre, null));
                                            // Document and tax id columns are left out when the
                                            // hit has no value for them.
                                            if (hit.Documento.IsPresent())
                                            {
                                                insert.Columns.Add(new SetColumn("Document", DataType.NVarChar, hit.Documento, null));
                                            }

                                            if (hit.IdTributaria.IsPresent())
                                            {
                                                insert.Columns.Add(new SetColumn("IdTributaria", DataType.NVarChar, hit.IdTributaria, null));
                                            }

                                            // Each hit is stored whole, serialized with default
                                            // options.
                                            insert.Columns.Add(new SetColumn("SerializedResponseDocument", DataType.NVarChar, JsonSerializer.Serialize(hit), null));
                                            using (var command = cmdBuilder.InsertCmdBuilder.BuildCommand(insert))
                                            {
                                                Logger.WriteCommand(command, "Inserting evaluation hit", LogSeverity.Debug);
                                                cmdBuilder.ExecuteNonQuery(command);
                                            }
                                        }
                                    }

                                    // Commits only after every statement has succeeded.
                                    cmdBuilder.CommitTransaction();
                                }
                                catch (Exception)
                                {
                                    // Rolls back everything written in this transaction, then
                                    // rethrows so the catches below set the usage status and the
                                    // outer catches build the result.
                                    cmdBuilder.RollbackTransaction();
                                    throw;
                                }
                            }
                            finally
                            {
                                // The connection is closed on every path, and the persistence time
                                // is added even when the transaction failed.
                                cmdBuilder.CloseConnection();
                                watch.Stop();
                                usage.ProcessDuration += watch.ElapsedMilliseconds;
                            }
                        }
                        catch (ArgumentNullException)
                        {
                            usage.StatusCode = 400;
                            throw;
                        }
                        catch (StatusCodeException statusCodeException)
                        {
                            usage.StatusCode = statusCodeException.StatusCode;
                            throw;
                        }
                        catch (Exception)
                        {
                            usage.StatusCode = 500;
                            throw;
                        }
                    }
                    finally
                    {
                        // Overall duration covers everything from the tenant lookup on, and usage
                        // is registered whether the call succeeded or failed.
                        overallWatch.Stop();
                        usage.OverallDuration = overallWatch.ElapsedMilliseconds;
                        await RegisterServiceUsageAsync(usage);
                    }

                    // Returns the search response, now carrying the id of the stored evaluation.
                    return new OkObjectResult(sourcesResponse);

                    // Handlers expect the sender to be a Stopwatch whose elapsed time is added;
                    // any other sender is ignored.
                    void OnPrepStopwatch(object watchSender, EventArgs watchArgs)
                    {
                        if (watchSender is Stopwatch sw)
                        {
                            usage.PreparationDuration += sw.ElapsedMilliseconds;
                        }
                    }

                    void OnGatewayStopwatch(object watchSender, EventArgs watchArgs)
                    {
                        if (watchSender is Stopwatch sw)
                        {
                            // GatewayDuration is nullable and may still be null here, so it is set
                            // to zero first; otherwise adding to null would leave it null.
                            usage.GatewayDuration ??= 0;
                            usage.GatewayDuration += sw.ElapsedMilliseconds;
                        }
                    }

                    void OnProcessStopwatch(object watchSender, EventArgs watchArgs)
                    {
                        if (watchSender is Stopwatch sw)
                        {
                            usage.ProcessDuration += sw.ElapsedMilliseconds;
                        }
                    }
                }
                catch (ArgumentNullException argumentNullException)
                {
                    // Turns a null-body failure into a BadRequest result instead of letting the
                    // exception escape.
                    Logger.Warn("EvaluateV2Async failed with ArgumentNullException", argumentNullException);
                    return BadRequest("api/ldi/v2/Evaluate", L("Ldi.InvalidRequestBody"));
                }
                catch (StatusCodeException statusCodeException)
                {
                    // Returns the exception's own error object and status code, such as the
                    // aggregated validation error.
                    Logger.Warn("EvaluateV2Async failed with StatusCodeException", statusCodeException);
                    return new ObjectResult(statusCodeException.Error)
                    {
                        StatusCode = statusCodeException.StatusCode
                    };
                }
                catch (Exception ex)
                {
                    // Any other failure, including database errors after rollback, becomes an
                    // internal-server-error result.
                    Logger.Error("EvaluateV2Async failed!", ex);
                    return InternalServerError(ex, "api/ldi/v2/Evaluate");
                }
            }
            finally
            {
                // Runs even when an error result was returned above.
                await uow.CompleteAsync();
            }
        }
    }
}

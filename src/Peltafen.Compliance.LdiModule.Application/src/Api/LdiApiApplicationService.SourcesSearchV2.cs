/*
 * Handles a POST sources search for the current tenant. It validates the request body and fills in
 * similarity factors and source names, either from a stored search configuration named in the
 * request or from defaults and the tenant's available sources, then runs the search through an
 * Elasticsearch-backed engine. Validation problems are gathered into one error whose details list
 * every problem found, and the search runs only when there are none. A ServiceUsage record carries
 * timings and the final status code and is registered whether the search succeeds or fails. Any
 * saved exception is then rethrown and turned into an HTTP result by the outer catch blocks, and
 * the unit of work is completed only on success.
 */
using Abp.EntityFrameworkCore.Uow;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.Configuration;
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Api
{
    public partial class LdiApiApplicationService : LdiApplicationServiceBase, ILdiApiApplicationService
    {
        [HttpPost("v2/SourcesSearch")]
        [Abp.Authorization.AbpAuthorize("Ldi.Tenant.Api.SourcesSearch")]
        public async Task<ObjectResult> SourcesSearchV2Async([FromBody] SourcesSearchRequest request)
        {
            // The tenant id is resolved outside the try blocks, so a failure here is neither
            // turned into an HTTP result nor recorded as usage by this method.
            var tenantId = GetCurrentTenantIdOrCrash();
            using var uow = UnitOfWorkManager.Begin();
            // The db context below comes from this unit of work, which is set to the caller's
            // tenant.
            UnitOfWorkManager.Current.SetTenantId(tenantId);
            var db = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            try
            {
                var overall = new Stopwatch();
                overall.Start();

                var tenant = await _tenantManager.GetByIdAsync(tenantId);
                // This suffix is passed to the search engine; a null tenancy name gives just
                // "ldi_".
                var loggerSuffix = $"ldi_{tenant.TenancyName?.ToLower()}";

                // The record starts with status 200, and the inner catch blocks overwrite
                // StatusCode before the exception reaches the registration below.
                var usage = new ServiceUsage
                {
                    Kind = LdiServiceKind.SourcesSearchV1,
                    Caller = $"{GetType().Name}.{nameof(SourcesSearchV2Async)}",
                    UserId = AbpSession.UserId,
                    TenantId = tenantId,
                    StatusCode = 200,
                };

                // This stays false unless a named search configuration turns it on; it is used in
                // validation and is also passed into the search terms.
                bool requireNameAndDocument = false;

                SourcesSearchResponse searchResult = null;
                // Any failure is held here so usage can be timed and registered before the
                // exception is rethrown.
                Exception saved = null;
                try
                {
                    var prepareStopwatch = new Stopwatch();
                    prepareStopwatch.Start();

                    var elasticSearchSettings = await GetElasticSearchSettingsAsync();

                    EnsureElasticSearchSearchSettings(elasticSearchSettings);

                    // Available sources are loaded before the request is checked, because both the
                    // default path and the final term building need them.
                    var sources = GetAvailableSources(db, tenantId)
                        .Select(_ => ObjectMapper.Map<HostSourceDto>(_))
                        .ToList();

                    // A null body raises ArgumentNullException, which the catch blocks turn into a
                    // 400 usage status and a BadRequest result.
                    if (request is null)
                        throw new ArgumentNullException(nameof(request));

                    // This is the parent error: each check below appends to Details instead of
                    // returning, so one response can report several problems at once.
                    var error = new Error
                    {
                        Code = "BadRequest",
                        Target = "api/ldi/v2/SourcesSearch",
                        Message = L("Ldi.Api.BadRequest"),
                    };

                    try
                    {
                        // At least one of name, document or tax id must be given.
                        if (!request.Nombre.IsPresent() && !request.Documento.IsPresent() && !request.IdTributaria.IsPresent())
                        {
                            error.Details.Add(new Error
                            {
                                Code = "BadRequest",
                                Target = "api/ldi/v2/SourcesSearch",
                                Message = L("Ldi.Api.BadRequest.EmptyTermsRequest"),
                            });
                        }

                        if (request.ConfigurationName.IsPresent())
                        {
                            var cfg = await db
                                .SearchConfigurations
                                .AsNoTracking()
                                .FirstOrDefaultAsync(x => x.Name == request.ConfigurationName && x.TenantId == tenantId);

                            if (cfg is null)
                            {
                                // When the configuration is not found, the tenant's configuration
                                // names are loaded only to build the message, e.g. "'Default',
                                // 'Strict'" appended to the localized prefix; a tenant with no
                                // configurations gets a different message.
                                var cfgs = await db
                                    .SearchConfigurations
                                    .AsNoTracking()
                                    .Where(entity => entity.TenantId == tenantId)
                                    .ToListAsync();
                                if (cfgs.Any())
                                {
                                    error.Details.Add(new Error
                                    {
                                        Code = "InvalidConfigurationName",
                                        Target = "api/ldi/v2/SourcesSearch",
                                        Message = $"{L("Ldi.Api.BadRequest.ConfigurationNotFound.AvailableSet")}{string.Join(", ", cfgs.Select(x => $"'{x.Name}'"))}",
                                    });
                                }
                                else
                                {
                                    error.Details.Add(new Error
                                    {
                                        Code = "InvalidConfigurationName",
                                        Target = "api/ldi/v2/SourcesSearch",
                                        Message = L("Ldi.Api.BadRequest.ConfigurationNotFound.EmptySet"),
                                    });
                                }
                            }
                            else
                            {
                                var hardcoded = ObjectMapper.Map<SearchConfigurationDto>(cfg);

                                // Values from the stored configuration replace whatever the
                                // request sent for the similarity factors and the sources.
                                requireNameAndDocument = hardcoded.RequireNameAndDocument;
                                if (requireNameAndDocument)
                                {
                                    // A name plus at least one of document or tax id is required;
                                    // e.g. name with tax id passes, but document with tax id and
                                    // no name fails.
                                    if (!request.Nombre.IsPresent() || (!request.Documento.IsPresent() && !request.IdTributaria.IsPresent()))
                                    {
                                        error.Details.Add(new Error
                                        {
                                            Code = "MissingRequiredPropertyValue",
                                            Target = "api/ldi/v2/SourcesSearch",
                                            Message = L("Ldi.Api.BadRequest.RequireNameAndDocument"),
                                        });
                                    }
                                }

                                if (hardcoded.FactorSimilitud <= 0)
                                {
                                    error.Details.Add(new Error
                                    {
                                        Code = "MissingRequiredPropertyValue",
                                        Target = "api/ldi/v2/SourcesSearch",
                                        Message = L("Ldi.Api.SourcesSearch.Configuration.InvalidFactorSimilitud"),
                                    });
                                }
                                else
                                {
                                    request.FactorSimilitud = hardcoded.FactorSimilitud;
                                }

                                // The inverse factor must be positive and not above the
                                // configuration's main factor: 95 and 75 pass, 75 and 90 fail.
                                if (hardcoded.FactorSimilitudInverso <= 0 || hardcoded.FactorSimilitudInverso > hardcoded.FactorSimilitud)
                                {
                                    error.Details.Add(new Error
                                    {
                                        Code = "MissingRequiredPropertyValue",
                                        Target = "api/ldi/v2/SourcesSearch",
                                        Message = L("Ldi.Api.SourcesSearch.Configuration.InvalidFactorSimilitudInverso"),
                                    });
                                }
                                else
                                {
                                    request.FactorSimilitudInverso = hardcoded.FactorSimilitudInverso;
                                }

                                if (hardcoded.Sources?.Length == 0)
                                {
                                    error.Details.Add(new Error
                                    {
                                        Code = "MissingRequiredPropertyValue",
                                        Target = "api/ldi/v2/SourcesSearch",
                                        Message = L("Ldi.Api.SourcesSearch.Configuration.NoSourcesConfigured"),
                                    });
                                }
                                else
                                {
                                    // Only enabled sources are kept; a configuration whose sources
                                    // are all disabled fails with a separate error.
                                    request.Fuentes = hardcoded.Sources.Where(x => x.IsEnabled).Select(x => x.Name).ToArray();
                                    if (request.Fuentes.Length == 0)
                                    {
                                        error.Details.Add(new Error
                                        {
                                            Code = "BadRequest",
                                            Target = "api/ldi/v2/SourcesSearch",
                                            Message = L("Ldi.Api.InvalidSearchConfigurationSources"),
                                        });
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without a configuration, out-of-range factors fall back to defaults:
                            // a main factor of 0 or 120 becomes 95, while a value such as 80 is
                            // kept; an inverse factor outside 1 to 100 becomes 75.
                            if (request.FactorSimilitud <= 0 || request.FactorSimilitud > 100)
                                request.FactorSimilitud = 95;

                            if (request.FactorSimilitudInverso <= 0 || request.FactorSimilitudInverso > 100)
                                request.FactorSimilitudInverso = 75;

                            // When no sources are requested, all available sources are searched.
                            if (request.Fuentes is null || request.Fuentes.Length == 0)
                            {
                                request.Fuentes = sources.Select(_ => _.Name).ToArray();
                            }
                            else
                            {
                                // Requested names are kept only when they match an available
                                // source, ignoring case; e.g. ["abc", "zzz"] against available
                                // ["ABC"] keeps ["abc"], and when nothing matches the request is
                                // rejected.
                                request.Fuentes = request.Fuentes.Where(x => sources.Any(cfg => cfg.Name.Equals(x, StringComparison.InvariantCultureIgnoreCase))).ToArray();
                                if (request.Fuentes.Length == 0)
                                {
                                    error.Details.Add(new Error
                                    {
                                        Code = "BadRequest",
                                        Target = "api/ldi/v2/SourcesSearch",
                                        Message = L("Ldi.Api.InvalidRequestedSources"),
                                    });
                                }
                            }
                        }

                        // Any collected detail stops the request before the search, and the thrown
                        // exception carries the parent error with all its details.
                        if (error.Details.Count > 0)
                        {
                            throw new BadRequestException(error);
                        }

                        // Preparation time covers the settings lookup, source loading and
                        // validation.
                        prepareStopwatch.Stop();
                        usage.PreparationDuration = prepareStopwatch.ElapsedMilliseconds;

                        // Terms are normalized for matching, and Sources maps the requested names
                        // back to the available source DTOs ignoring case, so "abc" selects the
                        // "ABC" source.
                        var terms = new SourcesSearchTerms
                        {
                            Name = request.Nombre?.NormalizeNameForSearch(),
                            Document = request.Documento?.NormalizeIdentificationForSearch(),
                            IdTributaria = request.IdTributaria?.NormalizeIdentificationForSearch(),
                            FactorSimilitud = request.FactorSimilitud,
                            FactorSimilitudInverso = request.FactorSimilitudInverso,
                            RequireNameAndDocument = requireNameAndDocument,
                            Sources = sources.Where(x => request.Fuentes.Contains(x.Name, StringComparer.InvariantCultureIgnoreCase)).ToArray(),
                        };

                        var engine = new ElasticSearchService
                            (Logger,
                            LocalizationManager,
                            new SettingsModels.ExternalServiceEndpoint
                            {
                                BaseUri = elasticSearchSettings.BaseUri,
                                UserName = elasticSearchSettings.UserName,
                                Password = elasticSearchSettings.Password
                            },
                            elasticSearchSettings.IndexName,
                            loggerSuffix);

                        // These handlers let the engine report its stage durations into the usage
                        // record during Search; they are detached once the search returns.
                        engine.PreparationDuration += usage.OnProcessingStopwatchEvent;
                        engine.GatewayDuration += usage.OnGatewayStopwatchEvent;
                        engine.ProcessDuration += usage.OnOperationStopwatchEvent;

                        // The search runs synchronously, and the converter is built from the same
                        // terms that are searched.
                        searchResult = engine.Search<SourcesSearchResponse, SourcesSearchResultConverter<SourcesSearchResponse>>(terms, new SourcesSearchResultConverter<SourcesSearchResponse>(terms));

                        engine.ProcessDuration -= usage.OnOperationStopwatchEvent;
                        engine.GatewayDuration -= usage.OnGatewayStopwatchEvent;
                        engine.PreparationDuration -= usage.OnProcessingStopwatchEvent;
                    }
                    catch (ArgumentNullException)
                    {
                        // Each catch records a status code for usage and rethrows, so the outer
                        // handlers still map the exception.
                        usage.StatusCode = StatusCodes.Status400BadRequest;
                        throw;
                    }
                    catch (StatusCodeException ste)
                    {
                        // Exceptions that carry their own status code keep that code.
                        usage.StatusCode = ste.StatusCode;
                        throw;
                    }
                    catch (Exception)
                    {
                        // Anything else is recorded as 500.
                        usage.StatusCode = StatusCodes.Status500InternalServerError;
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is held here only until usage has been registered.
                    saved = ex;
                }
                overall.Stop();
                usage.OverallDuration = overall.ElapsedMilliseconds;
                // Usage is registered for both success and failure, with an overall duration
                // measured from before the tenant lookup.
                await RegisterServiceUsageAsync(usage);
                // ExceptionDispatchInfo rethrows the saved exception with its original stack
                // trace, so the outer catch blocks see the same exception type.
                if (saved is not null)
                    ExceptionDispatchInfo.Capture(saved).Throw();
                // This is reached only on success; on failure the unit of work is disposed without
                // being completed.
                await uow.CompleteAsync();

                return new OkObjectResult(searchResult);
            }
            catch (ArgumentNullException ane)
            {
                Logger.Warn($"{nameof(SourcesSearchV2Async)} failed with {nameof(ArgumentNullException)}", ane);
                // A null body ends here as a 400 with a generic invalid-body message.
                return BadRequest("api/ldi/v2/SourcesSearch", L("Ldi.InvalidRequestBody"));
            }
            catch (StatusCodeException stce)
            {
                Logger.Warn($"{nameof(SourcesSearchV2Async)} failed with {nameof(StatusCodeException)}", stce);
                // The exception's own error object is returned with its own status code.
                return new ObjectResult(stce.Error) { StatusCode = stce.StatusCode };
            }
            catch (Exception ex)
            {
                Logger.Error($"{nameof(SourcesSearchV2Async)} failed!", ex);
                // Any other failure becomes a 500 result.
                return InternalServerError(ex, "api/ldi/v2/SourcesSearch");
            }
        }
    }
}

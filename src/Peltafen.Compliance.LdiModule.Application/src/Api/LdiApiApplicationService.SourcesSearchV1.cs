/*
 * Handles a tenant-scoped POST that searches screening sources through an Elasticsearch-backed
 * service and records a usage entry for every call. The method opens its own unit of work and
 * loads the search settings and the tenant's available sources. It then validates the request,
 * taking similarity factors and sources either from a named stored configuration or from what the
 * caller sent, with defaults and filtering applied. Validation problems are gathered into one
 * error and thrown together. An inner try stamps the usage with a status code and durations and
 * registers it on every outcome, while an outer try turns exceptions into HTTP results and
 * disposes the unit of work.
 */
using Abp;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Localization;
using Abp.MultiTenancy;
using Abp.Web.Models;
using Castle.Core.Logging;
using Hangfire.Common;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule;
using Peltafen.Compliance.LdiModule.Configuration;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.LdiModule.Settings;
using Peltafen.Compliance.SettingsModels;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.LdiModule.Api
{
    #region API Service Declaration

    public partial class LdiApiApplicationService : LdiApplicationServiceBase, ILdiApiApplicationService, ITransientDependency
    {
        #region Sources Search

        /// <summary>
        /// The attribute below disables the automatic unit of work, so the method begins, completes
        /// and disposes one itself.
        /// </summary>
        [LdiHitV1]
        [HttpPost("v1/SourcesSearch")]
        [Abp.Authorization.AbpAuthorize("Ldi.Tenant.Api.SourcesSearch")]
        [Abp.Domain.Uow.UnitOfWork(IsDisabled = true)]
        public async Task<ObjectResult> SourcesSearchV1Async([FromBody] SourcesSearchRequest request)
        {
            // RETRIEVE TENANT INFO

            int tenantId = this.GetCurrentTenantIdOrCrash();

            // The outer finally disposes this on every path, but it is completed only after a
            // successful search at the end of the outer try.
            IUnitOfWorkCompleteHandle unitOfWork = UnitOfWorkManager.Begin();

            // Sets the tenant on the unit of work just begun, before the DbContext is taken from
            // it; the configuration queries below still filter by tenantId explicitly.
            UnitOfWorkManager.Current.SetTenantId(tenantId);

            ComplianceDbContext complianceDbContext = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            try
            {
                // Times the whole call, covering tenant lookup, validation, search and mapping;
                // the inner finally stores the result as OverallDuration.
                Stopwatch overallStopwatch = new Stopwatch();

                overallStopwatch.Start();

                Tenant tenant = await _tenantManager.GetByIdAsync(tenantId);

                // A fixed prefix plus the lowercased tenancy name, so a tenancy named "Demo" gives
                // "ldi_demo"; it is the last argument to the search service. A null TenancyName
                // yields just the prefix.
                string globalDesDocumento = "ldi_" + tenant.TenancyName?.ToLower();

                // The status starts as 200 and only the catch blocks below overwrite it, so a
                // successful call is recorded as 200.
                ServiceUsage usage = new ServiceUsage
                {
                    Kind = LdiServiceKind.Sources,
                    Caller = this.GetType().Name + ".SourcesSearchV1Async",
                    UserId = AbpSession.UserId,
                    TenantId = tenantId,
                    StatusCode = 200
                };

                // These handlers copy timings reported by the search service into the usage
                // record; they are attached just before Search and detached right after it.
                StopwatchEventHandler preHandler = (sender, e) => usage.PreparationDuration = e.ElapsedMilliseconds;
                StopwatchEventHandler gatewayHandler = (sender, e) => usage.GatewayDuration = e.ElapsedMilliseconds;
                StopwatchEventHandler postHandler = (sender, e) => usage.ProcessDuration = e.ElapsedMilliseconds;

                SourcesSearchResponse response;

                // Stays false unless a stored configuration sets it, and is passed into the search
                // terms either way.
                bool requireNameAndDocument = false;

                try
                {
                    Stopwatch preStopwatch = new Stopwatch();
                    preStopwatch.Start();

                    // This runs before the request null check, so an exception here reaches the
                    // inner catches ahead of any request validation.
                    ElasticSeachSettings elasticSeachSettings = await this.GetElasticSearchSettingsAsync();

                    this.EnsureElasticSearchSearchSettings(elasticSeachSettings);

                    // The tenant's available sources, mapped to DTOs. Requested or configured
                    // source names are matched against this set, and it becomes the full list when
                    // the caller names none.
                    List<HostSourceDto> sources = this.GetAvailableSources(complianceDbContext, tenantId)
                        .Select(source => ObjectMapper.Map<HostSourceDto>(source))
                        .ToList();

                    // VALIDATE REQUEST

                    if (request == null)
                    {
                        // The inner catch records this as status 400, and the outer catch returns
                        // a localized invalid-body bad request.
                        throw new ArgumentNullException(nameof(request));
                    }

                    // One envelope collects every validation problem in Details so the caller sees
                    // them all at once; it is thrown only if Details is non-empty after all
                    // checks.
                    Error error = new Error
                    {
                        Code = "BadRequest",
                        Target = "api/ldi/v1/SourcesSearch",
                        Message = L("Ldi.Api.BadRequest")
                    };

                    // At least one of name, document or tax id must be present; this check runs
                    // whether or not a configuration is named.
                    if (!request.Nombre.IsPresent() && !request.Documento.IsPresent() && !request.IdTributaria.IsPresent())
                    {
                        error.Details.Add(new Error
                        {
                            Code = "BadRequest",
                            Target = "api/ldi/v1/SourcesSearch",
                            Message = L("Ldi.Api.BadRequest.EmptyTermsRequest")
                        });
                    }

                    // HANDLE CONFIGURATION

                    if (request.ConfigurationName.IsPresent())
                    {
                        // Finds the configuration by exact name within the tenant, read without
                        // tracking since nothing here is saved.
                        SearchConfiguration searchConfiguration = await complianceDbContext
                            .SearchConfigurations.AsNoTracking()
                            .FirstOrDefaultAsync(x => x.Name == request.ConfigurationName && x.TenantId == tenantId);

                        if (searchConfiguration == null)
                        {
                            // Used only to tell the caller which names exist; two stored
                            // configurations named Basic and Strict append "'Basic', 'Strict'" to
                            // the message.
                            List<SearchConfiguration> availableSearchConfigurations = await complianceDbContext
                                .SearchConfigurations.AsNoTracking()
                                .Where(entity => entity.TenantId == tenantId)
                                .ToListAsync();

                            if (availableSearchConfigurations.Any())
                            {
                                error.Details.Add(
                                    new Error
                                    {
                                        Code = "InvalidConfigurationName",
                                        Target = "api/ldi/v1/SourcesSearch",
                                        Message = L("Ldi.Api.BadRequest.ConfigurationNotFound.AvailableSet")
                                                  + string.Join(", ", availableSearchConfigurations.Select(x => $"'{x.Name}'"))
                                    });
                            }
                            else
                            {
                                error.Details.Add(
                                    new Error
                                    {
                                        Code = "InvalidConfigurationName",
                                        Target = "api/ldi/v1/SourcesSearch",
                                        Message = L("Ldi.Api.BadRequest.ConfigurationNotFound.EmptySet")
                                    });
                            }
                        }
                        else
                        {
                            // From here the stored configuration overrides whatever factors and
                            // sources the request carried.
                            SearchConfigurationDto configurationDto = ObjectMapper.Map<SearchConfigurationDto>(searchConfiguration);

                            requireNameAndDocument = configurationDto.RequireNameAndDocument;

                            // With the flag on, a name is mandatory plus either a document or a
                            // tax id; name with tax id only passes, document alone fails.
                            if (requireNameAndDocument && (!request.Nombre.IsPresent() || (!request.Documento.IsPresent() && !request.IdTributaria.IsPresent())))
                            {
                                error.Details.Add(
                                    new Error
                                    {
                                        Code = "MissingRequiredPropertyValue",
                                        Target = "api/ldi/v1/SourcesSearch",
                                        Message = L("Ldi.Api.BadRequest.RequireNameAndDocument")
                                    });
                            }

                            // A non-positive configured factor is an error. Unlike the
                            // no-configuration path, there is no default of 95 here and no upper
                            // bound of 100 is checked.
                            if (configurationDto.FactorSimilitud <= 0)
                            {
                                error.Details.Add(
                                    new Error
                                    {
                                        Code = "MissingRequiredPropertyValue",
                                        Target = "api/ldi/v1/SourcesSearch",
                                        Message = L("Ldi.Api.SourcesSearch.Configuration.InvalidFactorSimilitud")
                                    });
                            }
                            else
                            {
                                request.FactorSimilitud = configurationDto.FactorSimilitud;
                            }

                            // The inverse factor must be positive and not above the main factor;
                            // FactorSimilitud 90 with FactorSimilitudInverso 95 adds an error,
                            // while 90 with 75 is accepted.
                            if (configurationDto.FactorSimilitudInverso <= 0 || configurationDto.FactorSimilitudInverso > configurationDto.FactorSimilitud)
                            {
                                error.Details.Add(
                                    new Error
                                    {
                                        Code = "MissingRequiredPropertyValue",
                                        Target = "api/ldi/v1/SourcesSearch",
                                        Message = L("Ldi.Api.SourcesSearch.Configuration.InvalidFactorSimilitudInverso")
                                    });
                            }
                            else
                            {
                                request.FactorSimilitudInverso = configurationDto.FactorSimilitudInverso;
                            }

                            // A configured source list with no entries is an error. When it has
                            // entries, only the names of enabled ones are kept, replacing the
                            // request's own Fuentes.
                            if (configurationDto.Sources?.Length == 0)
                            {
                                error.Details.Add(
                                    new Error
                                    {
                                        Code = "MissingRequiredPropertyValue",
                                        Target = "api/ldi/v1/SourcesSearch",
                                        Message = L("Ldi.Api.SourcesSearch.Configuration.NoSourcesConfigured")
                                    });
                            }
                            else
                            {
                                request.Fuentes = configurationDto.Sources.Where(x => x.IsEnabled).Select(x => x.Name).ToArray();

                                // This case means entries exist but none is enabled. Names are not
                                // checked against available sources here; unmatched ones drop out
                                // later when the search terms' Sources are built.
                                if (request.Fuentes.Length == 0)
                                {
                                    error.Details.Add(
                                        new Error
                                        {
                                            Code = "BadRequest",
                                            Target = "api/ldi/v1/SourcesSearch",
                                            Message = L("Ldi.Api.InvalidSearchConfigurationSources")
                                        });
                                }
                            }
                        }
                    }
                    else
                    {
                        // A value not in the range above 0 up to 100 falls back to 95, so 0 or 120
                        // become 95 while 80 is kept.
                        if (request.FactorSimilitud <= 0 || request.FactorSimilitud > 100)
                        {
                            request.FactorSimilitud = 95;
                        }

                        // Applies the same range rule, with a fallback of 75.
                        if (request.FactorSimilitudInverso <= 0 || request.FactorSimilitudInverso > 100)
                        {
                            request.FactorSimilitudInverso = 75;
                        }

                        if (request.Fuentes == null || request.Fuentes.Length == 0)
                        {
                            // When no sources are requested, all of the tenant's available sources
                            // are used.
                            request.Fuentes = sources.Select(x => x.Name).ToArray();
                        }
                        else
                        {
                            // Matches against available names ignoring case and keeps the caller's
                            // spelling, so "listA" matches an available "LISTA". Unknown names are
                            // silently dropped, and an error is raised only if none remain.
                            request.Fuentes = request.Fuentes.Where(x => sources.Any(y => y.Name.ToLower() == x.ToLower())).ToArray();

                            if (request.Fuentes.Length == 0)
                            {
                                error.Details.Add(
                                    new Error
                                    {
                                        Code = "BadRequest",
                                        Target = "api/ldi/v1/SourcesSearch",
                                        Message = L("Ldi.Api.InvalidRequestedSources")
                                    });
                            }
                        }
                    }

                    // Thrown inside the inner try, so one of the inner catches stamps the usage
                    // status before the exception reaches the outer catches.
                    if (error.Details.Count > 0)
                    {
                        throw new BadRequestException(error);
                    }

                    preStopwatch.Stop();

                    // If the service raises its PreparationDuration event, preHandler overwrites
                    // this value. The search terms built next keep the available source DTOs whose
                    // names match Fuentes ignoring case, in the tenant list's order, and normalize
                    // name and identifiers while null inputs stay null.
                    usage.PreparationDuration = preStopwatch.ElapsedMilliseconds;

                    // SEARCH

                    SourcesSearchTerms searchTerms = new SourcesSearchTerms
                    {
                        Name = request.Nombre?.NormalizeNameForSearch(),
                        Document = request.Documento?.NormalizeIdentificationForSearch(),
                        IdTributaria = request.IdTributaria?.NormalizeIdentificationForSearch(),
                        FactorSimilitud = request.FactorSimilitud,
                        FactorSimilitudInverso = request.FactorSimilitudInverso,
                        RequireNameAndDocument = requireNameAndDocument,
                        Sources = sources.Where(x => request.Fuentes.Any(y => y.ToLower() == x.Name.ToLower())).ToArray()
                    };

                    // Builds a new service for each call from the stored settings and the tenant
                    // prefix.
                    ElasticSearchService elasticSearchService = new ElasticSearchService(Logger, LocalizationManager,
                        new ExternalServiceEndpoint
                        {
                            BaseUri = elasticSeachSettings.BaseUri,
                            UserName = elasticSeachSettings.UserName,
                            Password = elasticSeachSettings.Password
                        }, elasticSeachSettings.IndexName, globalDesDocumento);

                    elasticSearchService.PreparationDuration += preHandler;
                    elasticSearchService.GatewayDuration += gatewayHandler;
                    elasticSearchService.ProcessDuration += postHandler;

                    // The converter receives the same terms the search uses.
                    response = elasticSearchService.Search<SourcesSearchResponse, SourcesSearchResultConverter<SourcesSearchResponse>>(searchTerms,
                        new SourcesSearchResultConverter<SourcesSearchResponse>(searchTerms));

                    // Handlers are detached in reverse order, and this runs only when Search
                    // returns normally.
                    elasticSearchService.ProcessDuration -= postHandler;
                    elasticSearchService.GatewayDuration -= gatewayHandler;
                    elasticSearchService.PreparationDuration -= preHandler;
                }
                catch (ArgumentNullException)
                {
                    // The specific exception types are caught before Exception, and each rethrows
                    // with its stack intact, so the outer catches still see the original
                    // exception.
                    usage.StatusCode = 400;
                    throw;
                }
                catch (StatusCodeException e)
                {
                    // Records the exception's own status code.
                    usage.StatusCode = e.StatusCode;
                    throw;
                }
                catch (Exception)
                {
                    usage.StatusCode = 500;
                    throw;
                }
                finally
                {
                    // Runs on success and failure alike, so every call, including rejected ones,
                    // is registered with its overall time.
                    overallStopwatch.Stop();
                    usage.OverallDuration = overallStopwatch.ElapsedMilliseconds;
                    await RegisterServiceUsageAsync(usage);
                }

                // Reached only when the search succeeded; on any exception the unit of work is
                // disposed without being completed.
                await unitOfWork.CompleteAsync();

                return new OkObjectResult(response);
            }
            catch (ArgumentNullException e)
            {
                Logger.Warn("SourcesSearchV1Async failed with ArgumentNullException", e);
                // The exception is logged but not returned; the caller gets a generic localized
                // message.
                return BadRequest("api/ldi/v1/SourcesSearch", L("Ldi.InvalidRequestBody"));
            }
            catch (StatusCodeException e)
            {
                Logger.Warn("SourcesSearchV1Async failed with StatusCodeException", e);
                // Returns the exception's error body with its own status code.
                return new ObjectResult(e.Error) { StatusCode = e.StatusCode };
            }
            catch (Exception e)
            {
                Logger.Error("SourcesSearchV1Async failed!", e);
                // Any other exception becomes an internal server error result instead of
                // propagating.
                return InternalServerError(e, "api/ldi/v1/SourcesSearch");
            }
            finally
            {
                // Disposal happens on every path through the outer try.
                unitOfWork.Dispose();
            }
        }

        #endregion
    }

    #endregion
}

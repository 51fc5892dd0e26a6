/*
 * Serves the v1 Sources GET endpoint: it returns every host source kind except the one coded
 * "OWN", together with the sources available to the current tenant, both mapped to DTO arrays.
 * Each call that gets past the tenant lookup is recorded as a service usage entry with processing
 * time, overall time and a status code. Inner handlers set that status and rethrow, the finally
 * block records the entry, and outer handlers turn exceptions into 400 or 500 results.
 */
using Abp.Application.Services;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.MultiTenancy;
using Abp.Runtime.Validation;
using Abp.Timing;
using Abp.UI;
using Abp.Web.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Transactions;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.Configuration;
using Peltafen.Compliance.LdiModule.Settings;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.LdiModule.Api
{
    /// <summary>
    /// ldi module api applicationservice
    /// </summary>
    public partial class LdiApiApplicationService : LdiApplicationServiceBase, ILdiApiApplicationService
    {
        #region Api v1

        /// <summary>
        /// retrieve all available hosts kinds
        /// </summary>
        /// <returns>all available host kinds</returns>
        [HttpGet("v1/Sources")]
        [AbpAuthorize("Ldi.Tenant.Api.SourcesSearch")]
        public async Task<ObjectResult> GetSourcesAsync()
        {
            // Taken before any try block, so a failure here is not converted into an error result;
            // the context is handed to GetAvailableSources.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            try
            {
                // Overall time runs from before the tenant lookup until just before the usage
                // entry is recorded.
                var overall = new Stopwatch();
                overall.Start();

                // If this throws, no usage entry exists yet, so only the outer handlers run and
                // nothing is recorded.
                var tenantId = GetCurrentTenantIdOrCrash();

                // Starts as 200; the inner catch blocks overwrite the status on failure.
                var usage = new ServiceUsage
                {
                    Kind = LdiServiceKind.HostSources,
                    Caller = $"{GetType().Name}.{nameof(GetSourcesAsync)}",
                    UserId = AbpSession.UserId,
                    TenantId = tenantId,
                    StatusCode = StatusCodes.Status200OK
                };

                try
                {
                    var sw = new Stopwatch();
                    sw.Start();

                    var srcKinds = await this.HostSourceKindRepository.GetAll().Where(x => x.Code != "OWN").ToListAsync();
                    var hosts = GetAvailableSources(cntx, tenantId);

                    var response = new GetSourcesResponse
                    {
                        SourceKinds = ObjectMapper.Map<HostSourceKindDto[]>(srcKinds),
                        Sources = ObjectMapper.Map<HostSourceDto[]>(hosts),
                    };

                    // ProcessDuration is only set on success, so failed calls leave it unset.
                    sw.Stop();
                    usage.ProcessDuration = sw.ElapsedMilliseconds;

                    return new OkObjectResult(response);
                }
                catch (UserFriendlyException)
                {
                    // Maps to 400 here; after rethrow, the outer handler logs a warning and
                    // returns BadRequest.
                    usage.StatusCode = StatusCodes.Status400BadRequest;
                    throw;
                }
                catch (Exception)
                {
                    usage.StatusCode = StatusCodes.Status500InternalServerError;
                    throw;
                }
                finally
                {
                    overall.Stop();
                    usage.OverallDuration = overall.ElapsedMilliseconds;

                    // Runs on success and failure alike; an exception thrown here reaches the
                    // outer handlers and replaces the OK result with an error result.
                    await RegisterServiceUsageAsync(usage);
                }
            }
            catch (UserFriendlyException ex)
            {
                Logger.Warn($"{nameof(GetSourcesAsync)} failed with UserFriendlyException.", ex);
                return BadRequest("api/ldi/v1/Sources", ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception, including one rethrown from the inner 500 branch, ends
                // here.
                Logger.Error($"{nameof(GetSourcesAsync)} failed!", ex);
                return InternalServerError(ex, "api/ldi/v1/Sources");
            }
        }

        #endregion
    }
}

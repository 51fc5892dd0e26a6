/*
 * Base for the Ldi application services: it sets the localization source to "Ldi" and exposes
 * property-injected repositories and HTTP context access. Helpers turn failures into ObjectResult
 * values carrying an Error body, read the current tenant id or throw, and record service usage
 * with request details taken from the current HTTP context. Usage recording logs and swallows its
 * own failures, so a caller's request does not fail because the usage row could not be written.
 */
using Abp.Application.Services;
using Abp.Domain.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.Usage;

namespace Peltafen.Compliance.LdiModule
{
    public abstract class LdiApplicationServiceBase : ApplicationService
    {
        protected LdiApplicationServiceBase()
        {
            LocalizationSourceName = "Ldi";
        }

        /// <summary>
        /// Public settable properties let the container fill these in after construction instead of
        /// through the constructor.
        /// </summary>
        public IHttpContextAccessor HttpContextAccessor { get; set; }
        public IRepository<HostSourceKind> HostSourceKindRepository { get; set; }
        public IRepository<HostSource> HostSourceRepository { get; set; }
        public ServiceUsageRepository ServiceUsageRepository { get; set; }

        /// <summary>
        /// Adds one detail per exception in the inner-exception chain, outermost first, all flat in
        /// the top-level error's Details. Example: an exception wrapping one inner exception adds
        /// two details.
        /// </summary>
        private void AddErrorDetailsRecursivly(Error error, Exception e)
        {
            error.Details.Add(new Error
            {
                Code = e.GetType().Name,
                Message = e.Message,
            });
            
            if (e.InnerException != null)
            {
                AddErrorDetailsRecursivly(error, e.InnerException);
            }
        }

        protected virtual ObjectResult BadRequest(string target, string message)
        {
            return new ObjectResult(new Error
            {
                Code = "BadRequest",
                Target = target,
                Message = message,
            })
            { StatusCode = 400 };
        }

        /// <summary>
        /// Sessions without a tenant id, such as host-side calls, throw a UserFriendlyException
        /// instead of returning a default.
        /// </summary>
        protected int GetCurrentTenantIdOrCrash()
        {
            if (AbpSession.TenantId.HasValue)
            {
                return AbpSession.TenantId.Value;
            }

            throw new Abp.UI.UserFriendlyException("No current tenant!");
        }

        /// <summary>
        /// Gets an <see cref="ObjectResult"/> with HTTP-500(Internal Server Error) status code and the exception's details.
        /// </summary>
        protected virtual ObjectResult InternalServerError(Exception e, string target)
        {
            // The top-level message is a generic localized text; the exception types and messages
            // go only into Details.
            var error = new Error
            {
                Code = "InternalServerError",
                Target = target,
                Message = L("Ldi.InternalServerError"),
            };

            AddErrorDetailsRecursivly(error, e);

            return new ObjectResult(error) { StatusCode = 500 };
        }

        protected async Task RegisterServiceUsageAsync(ServiceUsage usage)
        {
            // Checked before the try, so a null argument reaches the caller instead of being
            // logged and ignored.
            if (usage == null)
            {
                throw new ArgumentNullException(nameof(usage));
            }

            try
            {
                var ctx = HttpContextAccessor.HttpContext;
                
                // A user agent already set on the usage is kept; otherwise the request header is
                // copied, or null when the header is absent.
                if (!usage.UserAgent.IsPresent())
                {
                    usage.UserAgent = ctx.Request.Headers.ContainsKey("User-Agent") ? ctx.Request.Headers["User-Agent"].ToString() : null;
                }

                usage.TraceId = ctx.TraceIdentifier;
                usage.RemoteIP = ctx.Connection?.RemoteIpAddress?.ToString();
                // Clock.Now is passed through Truncate before being stored as the usage timestamp.
                usage.TimestampUtc = Abp.Timing.Clock.Now.Truncate();

                await ServiceUsageRepository.InsertAsync(usage);
            }
            catch (Exception ex)
            {
                // Any failure here, including a missing HTTP context or a failed insert, is logged
                // and not rethrown.
                Logger.Error("RegisterServiceUsageAsync failed!", ex);
            }
        }

    }
}

/*
 * Serves as the base for application services, giving them the current user and tenant from the
 * ABP session and building error results for HTTP responses. The managers, database context
 * provider, HTTP context accessor and background job manager are public settable properties, which
 * lets the container set them without constructor parameters. Both tenant lookups first set the
 * unit of work's tenant id to null, so the read runs in host context rather than under the
 * session's tenant. Error results wrap an Error object, and a server error gets one detail entry
 * for each exception in the inner-exception chain.
 */
using Abp.Application.Services;
using Abp.EntityFrameworkCore;
using Abp.IdentityFramework;
using Abp.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.UI;
using Microsoft.AspNetCore.Identity;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance
{
    /// <summary>
    /// Derive your application services from this class.
    /// </summary>
    public abstract class ComplianceAppServiceBase : ApplicationService
    {
        public TenantManager TenantManager { get; set; }

        public UserManager UserManager { get; set; }

        public IDbContextProvider<ComplianceDbContext> DbContextProvider { get; set; }


        public IHttpContextAccessor HttpContextAccessor { get; set; }

        protected ComplianceAppServiceBase()
        {
            // Sets the source that L() uses in InternalServerError to look up
            // Msg.InternalServerError.
            LocalizationSourceName = "Compliance";
        }

        protected virtual void CheckErrors(IdentityResult identityResult)
        {
            identityResult.CheckErrors(LocalizationManager);
        }

        protected virtual async Task<User> GetCurrentUserAsync()
        {
            // GetUserId throws when the session has no user, so the null check below only covers
            // an id that matches no stored user.
            var user = await UserManager.FindByIdAsync(AbpSession.GetUserId().ToString());
            if (user == null)
            {
                throw new Exception("There is no current user!");
            }

            return user;
        }

        protected virtual User GetCurrentUser()
        {
            // Blocks the calling thread until the async lookup finishes, and surfaces the same
            // exception when no user is found.
            return AsyncHelper.RunSync(GetCurrentUserAsync);
        }

        protected virtual async Task<Tenant> GetCurrentTenantAsync()
        {
            // The lookup is awaited inside the using block, so the filter is restored only after it
            // completes.
            using (CurrentUnitOfWork.SetTenantId(null))
            {
                return await TenantManager.GetByIdAsync(AbpSession.GetTenantId());
            }
        }

        protected virtual Tenant GetCurrentTenant()
        {
            // Same host-context lookup as GetCurrentTenantAsync but synchronous, and the previous
            // tenant id comes back when the using block exits.
            using (CurrentUnitOfWork.SetTenantId(null))
            {
                return TenantManager.GetById(AbpSession.GetTenantId());
            }
        }

        protected virtual int GetCurrentTenantIdOrCrash()
        {
            // Unlike GetTenantId in the lookups above, a missing tenant here is reported as a
            // UserFriendlyException, whose message is meant to be shown to the caller.
            if (AbpSession.TenantId != null)
            {
                return (int)AbpSession.TenantId;
            }

            throw new UserFriendlyException("No current tenant!");
        }

        public Abp.BackgroundJobs.IBackgroundJobManager BackgroundJobManager { get; set; }

        #region ERRORes
        /// <summary>
        /// Walks InnerException until it is null and adds one flat detail per exception, outermost
        /// first, all to the same top-level error. For example, an exception wrapping one inner
        /// exception gives two details.
        /// </summary>
        void AddErrorDetailsRecursivly(Peltafen.Compliance.Errors.Error error, Exception e)
        {
            error.Details.Add(
                new Peltafen.Compliance.Errors.Error()
                {
                    Code = e.GetType().Name,
                    Message = e.Message
                }
            );
            if (e.InnerException != null)
            {
                AddErrorDetailsRecursivly(error, e.InnerException);
            }
        }
        /// <summary>
        /// Returns a 400 result whose body is the error itself, with no detail entries.
        /// </summary>
        protected virtual ObjectResult BadRequest(string target, string message)
        {
            var error = new Peltafen.Compliance.Errors.Error
            {
                Code = "BadRequest",
                Target= target,
                Message = message
            };
            return new ObjectResult(error) { StatusCode = 400 };
        }
        /// <summary>
        /// The top-level Message is the localized generic text, while each exception's type name
        /// and raw message go into Details.
        /// </summary>
        protected virtual ObjectResult InternalServerError(string target, Exception e)
        {
            Peltafen.Compliance.Errors.Error error = new Peltafen.Compliance.Errors.Error
            {
                Code = "InternalServerError",
                Target = target,
                Message = L("Msg.InternalServerError")
            };
            AddErrorDetailsRecursivly(error, e);
            return new ObjectResult(error) { StatusCode = 500 };
        }
        #endregion
    }
}

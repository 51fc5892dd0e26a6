/*
 * Base class for the module's application services: its constructor makes the localization source
 * "Cho" the default for text lookups, and its helper gives subclasses the current tenant's id or
 * stops the request with a user-facing error.
 */
using System.Transactions;
using Abp.Application.Services;
using Abp.Auditing;
using Abp.Domain.Repositories;
using Abp.Runtime.Session;
using Abp.UI;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.Formula.Functions;
using System.Linq;

namespace Peltafen.Compliance.ChoModule
{
    /// <summary>
    /// Derive your application services from this class.
    /// </summary>
    public abstract class ChoAppServiceBase : ApplicationService
    {
        public UserManager UserManager { get; set; }

        protected ChoAppServiceBase()
        {
            // Makes localization lookups in derived services use the same "Cho" source that the
            // permission names are defined in.
            LocalizationSourceName = "Cho";
        }

        protected int GetCurrentTenantIdOrCrash()
        {
            if (AbpSession.TenantId != null)
            {
                return (int) AbpSession.TenantId.Value;
            }

            // A session with no tenant, such as a host user's, gets this error instead of a null
            // id.
            throw new UserFriendlyException("No current tenant!");
        }
        
    }
}

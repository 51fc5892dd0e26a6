/*
 * Exposes tenant-side endpoints to read, edit, save and delete dynamic form configurations, and
 * hands storage to DynamicFormConfigStoreService. After each write it calls SaveChangesAsync so
 * the change is flushed within the current unit of work. The data for editing combines four parts:
 * the stored configuration, the tenant's non-deleted organization units, a display name for the
 * entity, and tab-conditioning properties taken from providers registered in the container. Every
 * endpoint resolves the current tenant id first. Writes and loading for editing need the
 * Data.DynForm.Manage permission, while plain loading relies only on the class-level
 * authorization.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.MultiTenancy;
using Abp.Organizations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Organizations.Dto;

namespace Peltafen.Compliance.Data.DynamicForms;

[AbpAuthorize]
[MultiTenancySide(MultiTenancySides.Tenant)]
public class DynamicFormApplicationService : ComplianceAppServiceBase, IDynamicFormApplicationService
{
    private readonly DynamicFormConfigStoreService _storeService;
    private readonly IRepository<OrganizationUnit, long> _organizationUnitRepository;

    public DynamicFormApplicationService(DynamicFormConfigStoreService storeService, IRepository<OrganizationUnit, long> organizationUnitRepository)
    {
        LocalizationSourceName = "Data";
        _storeService = storeService;
        _organizationUnitRepository = organizationUnitRepository;
    }

    [HttpPost]
    [AbpAuthorize("Data.DynForm.Manage")]
    public async Task DeleteDynamicFormConfig(DynamicFormConfigEditorInput input)
    {
        var tenantId = GetCurrentTenantIdOrCrash();
        // The store removes every live version of the entity; the save that follows flushes those
        // deletes within the current unit of work.
        await _storeService.DeleteConfigurationsAsync(tenantId, input.EntityName);
        await CurrentUnitOfWork.SaveChangesAsync();
    }

    [HttpPost]
    [AbpAuthorize("Data.DynForm.Manage")]
    public async Task<DynamicFormConfigEditDto> GetDynamicFormConfigForEdit(DynamicFormConfigEditorInput input)
    {
        var tenantId = GetCurrentTenantIdOrCrash();
        // When the entity has no live configuration, Item in the returned DTO is null while the
        // other fields are still filled.
        var config = await _storeService.GetConfigurationAsync(tenantId, input.EntityName);
        var ounits = await _organizationUnitRepository.GetAll().AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.IsDeleted == false)
            .OrderBy(x => x.DisplayName).ToListAsync();

        return new()
        {
            Item = config is null ? null : ObjectMapper.Map<DynamicFormConfigEditInput>(config),
            EntityDisplayName = await GetEntityDisplayName(input.EntityName),
            OrganizationUnits = ObjectMapper.Map<OrganizationUnitDto[]>(ounits),
            TabConditioningProperties = await GetEntityTabConditioningProperties(input.EntityName)
        };
    }

    /// <summary>
    /// Names listed in DynamicFormConsts.SystemEntities are localized from the Data source under
    /// the key DynForm.SystemEntity.&lt;name&gt;; any other name is returned unchanged, wrapped in
    /// a completed task.
    /// </summary>
    private Task<string> GetEntityDisplayName(string entityName)
    {
        if (DynamicFormConsts.SystemEntities.Any(x => x == entityName))
        {
            return Task.FromResult(L($"DynForm.SystemEntity.{entityName}"));
        }
        else
        {
            return Task.FromResult(entityName);
        }
    }

    /// <summary>
    /// Providers are asked in the order the container resolves them, and the first non-null,
    /// non-empty array wins. For example, if the first returns an empty array and the second
    /// returns two properties, those two are used and later providers are not asked. The finally
    /// block releases every resolved provider in reverse order, even when one throws.
    /// </summary>
    private static async Task<DynFormPropertyInfo[]> GetEntityTabConditioningProperties(string entityName)
    {
        var providers = IocManager.Instance.ResolveAll<ITabConditioningPropertiesProvider>();
        try
        {
            foreach (var provider in providers)
            {
                var result = await provider.GetPropertiesAsync(entityName);
                if (result is not null && result.Length > 0)
                {
                    return result;
                }
            }
            return Array.Empty<DynFormPropertyInfo>();
        }
        finally
        {
            for (int i = providers.Length - 1; i >= 0; i--)
            {
                IocManager.Instance.Release(providers[i]);
            }
        }
    }

    [HttpGet]
    public async Task<DynamicFormConfigDto> LoadDynamicFormConfiguration(string entityName)
    {
        if (string.IsNullOrWhiteSpace(entityName))
        {
            throw new ArgumentException($"'{nameof(entityName)}' cannot be null or whitespace.", nameof(entityName));
        }

        var tenantId = GetCurrentTenantIdOrCrash();
        // Returns null instead of throwing when the entity has no configuration or its latest
        // version is soft-deleted.
        var configuration = await _storeService.GetConfigurationAsync(tenantId, entityName);
        if (configuration is not null)
        {
            return ObjectMapper.Map<DynamicFormConfigDto>(configuration);
        }
        else
        {
            return null;
        }
    }

    [HttpPost]
    [AbpAuthorize("Data.DynForm.Manage")]
    public async Task SaveDynamicFormConfig(DynamicFormConfigEditInput input)
    {
        var tenantId = GetCurrentTenantIdOrCrash();
        // The store decides whether this overwrites the latest version, appends a new one or
        // writes nothing when the JSON is unchanged.
        await _storeService.SaveAsync(tenantId, input.EntityName, input.Configuration);
        await CurrentUnitOfWork.SaveChangesAsync();
    }
}

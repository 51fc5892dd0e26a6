/*
 * Stores versioned, per-tenant dynamic form configurations as rows of serialized JSON keyed by
 * entity name, where the row with the highest Version is the current one. Every method turns off
 * the soft-delete filter for its own scope so that deleted rows are read too. It then either
 * treats a deleted latest row as no configuration or drops deleted rows in memory. SaveAsync
 * overwrites the latest version until SetInUse or SetInUseAsync marks it in use, and appends a new
 * version after that. DeleteConfigurationsAsync soft-deletes in-use versions and removes the
 * others outright.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data.DynamicForms.Configuration;

namespace Peltafen.Compliance.Data.DynamicForms;

/// <summary>
/// The class-level UnitOfWork attribute gives each public method a unit of work, which
/// CurrentUnitOfWork relies on below.
/// </summary>
[UnitOfWork]
[MultiTenancySide(MultiTenancySides.Tenant)]
public class DynamicFormConfigStoreService : DomainService, ITransientDependency
{
    private readonly IRepository<DynamicFormConfig, long> _dynamicFormConfigRepository;

    public DynamicFormConfigStoreService(IRepository<DynamicFormConfig, long> dynamicFormConfigRepository)
    {
        LocalizationSourceName = "Data";
        _dynamicFormConfigRepository = dynamicFormConfigRepository;
    }

    public async Task DeleteConfigurationsAsync(int tenantId, string entityName)
    {
        ThrowHelper.EnsureTenantId(tenantId);

        if (string.IsNullOrWhiteSpace(entityName))
        {
            throw new ArgumentException($"{nameof(entityName)} cannot be null or whitespace.", nameof(entityName));
        }

        // With the filter off the list also holds soft-deleted rows; the loop below skips them so
        // they are neither deleted again nor hard-deleted.
        using var unitOfWork = CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete);

        var configurations = await _dynamicFormConfigRepository.GetAll()
            .Where(x => x.TenantId == tenantId && x.EntityName == entityName)
            .OrderByDescending(x => x.Version)
            .ToListAsync();

        foreach (var config in configurations.Where(x => x.IsDeleted == false))
        {
            // A version marked in use is soft-deleted and kept, while an unused one is removed
            // physically. For example, with v1 in use and v2 unused, v2 disappears and v1 stays
            // with IsDeleted set.
            if (config.IsInUse)
            {
                await _dynamicFormConfigRepository.DeleteAsync(config);
            }
            else
            {
                await _dynamicFormConfigRepository.HardDeleteAsync(config);
            }
        }
    }

    /// <summary>
    /// A version of -1 means the latest; any other value selects that exact version. Because
    /// soft-deleted rows are visible, a deleted latest row yields null rather than falling back to
    /// an older one: with v2 deleted and v1 live, the result is null.
    /// </summary>
    public DynamicFormConfig GetConfiguration(int tenantId, string entityName, int version = -1)
    {
        ThrowHelper.EnsureTenantId(tenantId);

        if (string.IsNullOrWhiteSpace(entityName))
        {
            throw new ArgumentException($"{nameof(entityName)} cannot be null or whitespace.", nameof(entityName));
        }

        using var unitOfWork = CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete);

        var config = _dynamicFormConfigRepository.GetAll()
            .AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.EntityName == entityName)
            .WhereIf(version != -1, x => x.Version == version)
            .OrderByDescending(x => x.Version)
            .FirstOrDefault();
        return config is null || config.IsDeleted ? null : config;
    }

    /// <summary>
    /// Same lookup and null rules as GetConfiguration, with the query run asynchronously.
    /// </summary>
    public async Task<DynamicFormConfig> GetConfigurationAsync(int tenantId, string entityName, int version = -1)
    {
        ThrowHelper.EnsureTenantId(tenantId);

        if (string.IsNullOrWhiteSpace(entityName))
        {
            throw new ArgumentException($"{nameof(entityName)} cannot be null or whitespace.", nameof(entityName));
        }

        using var unitOfWork = CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete);

        var config = await _dynamicFormConfigRepository.GetAll()
            .AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.EntityName == entityName)
            .WhereIf(version != -1, x => x.Version == version)
            .OrderByDescending(x => x.Version)
            .FirstOrDefaultAsync();
        return config is null || config.IsDeleted ? null : config;
    }

    public DynamicFormConfigDto[] GetConfigurations(int tenantId, string entityName)
    {
        ThrowHelper.EnsureTenantId(tenantId);

        if (string.IsNullOrWhiteSpace(entityName))
        {
            throw new ArgumentException($"{nameof(entityName)} cannot be null or whitespace.", nameof(entityName));
        }

        using var unitOfWork = CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete);
        var dynamicFormConfigs = _dynamicFormConfigRepository.GetAll()
            .AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.EntityName == entityName)
            .OrderByDescending(x => x.Version).ToArray();

        // Deleted rows are dropped after loading because the query ran with the soft-delete filter
        // off; newest-first order is kept.
        return ObjectMapper.Map<DynamicFormConfigDto[]>(dynamicFormConfigs.Where(x => x.IsDeleted == false));
    }

    public DynamicFormConfigDto[] GetConfigurations(int tenantId)
    {
        ThrowHelper.EnsureTenantId(tenantId);

        using var unitOfWork = CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete);
        var dynamicFormConfigs = _dynamicFormConfigRepository.GetAll()
            .AsNoTracking()
            .Where(x => x.TenantId == tenantId).ToArray();

        // Live versions of every entity for the tenant, in no defined order.
        return ObjectMapper.Map<DynamicFormConfigDto[]>(dynamicFormConfigs.Where(x => x.IsDeleted == false));
    }

    /// <summary>
    /// Runs the synchronous query and wraps its result, so the database call itself is not
    /// asynchronous.
    /// </summary>
    public Task<DynamicFormConfigDto[]> GetConfigurationsAsync(int tenantId, string entityName) => Task.FromResult(GetConfigurations(tenantId, entityName));

    public Task<DynamicFormConfigDto[]> GetConfigurationsAsync(int tenantId) => Task.FromResult(GetConfigurations(tenantId));

    public async Task SaveAsync(int tenantId, string entityName, DynForm configuration)
    {
        ThrowHelper.EnsureTenantId(tenantId);

        if (string.IsNullOrWhiteSpace(entityName))
        {
            throw new ArgumentException($"{nameof(entityName)} cannot be null or whitespace.", nameof(entityName));
        }

        if (configuration is null)
        {
            throw new ArgumentNullException(nameof(configuration));
        }

        using var unitOfWork = CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete);

        var json = configuration.SerializeToJson();
        // The newest row, soft-deleted or not, is read untracked only to choose between insert,
        // update or doing nothing.
        var currConfig = await _dynamicFormConfigRepository.GetAll().AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.EntityName == entityName)
            .OrderByDescending(x => x.Version)
            .FirstOrDefaultAsync();

        // The first save for an entity starts at version 1 with IsInUse false.
        if (currConfig is null)
        {
            //add new config when form doesn't exist yet
            await _dynamicFormConfigRepository.InsertAsync(new DynamicFormConfig()
            {
                TenantId = tenantId,
                EntityName = entityName,
                Version = 1,
                IsInUse = false,
                SerializedConfiguration = json
            });
        }
        else
        {
            // The comparison is case-sensitive, so a change only in letter case is still written;
            // a deleted latest version is always followed by a new one.
            if (currConfig.IsDeleted || !string.Equals(currConfig.SerializedConfiguration, json, StringComparison.Ordinal))
            {
                // Example: if the latest is v3 and in use, a changed form inserts v4 with IsInUse
                // false and leaves v3 as it was. If v3 were unused, its JSON would be overwritten
                // and no v4 created.
                if (currConfig.IsInUse)
                {
                    //in case form has been used, add new config instead of updating it 
                    await _dynamicFormConfigRepository.InsertAsync(new DynamicFormConfig()
                    {
                        TenantId = tenantId,
                        EntityName = entityName,
                        Version = currConfig.Version + 1,
                        IsInUse = false,
                        SerializedConfiguration = json
                    });
                }
                else
                {
                    //in case form hasn't been used yet, just update it
                    var config = await _dynamicFormConfigRepository.FirstOrDefaultAsync(x => x.Id == currConfig.Id);
                    // currConfig was read without tracking, so the row is fetched again as a
                    // tracked entity before it is changed and passed to UpdateAsync.
                    config.SerializedConfiguration = json;

                    await _dynamicFormConfigRepository.UpdateAsync(config);
                }
            }
        }
    }

    /// <summary>
    /// Marking a version in use makes later saves append a new version and later deletes
    /// soft-delete it; nothing in this class clears the flag. An unknown id is ignored, and a
    /// soft-deleted row can still be marked because the filter is off.
    /// </summary>
    public void SetInUse(long id)
    {
        using var unitOfWork = CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete);
        var config = _dynamicFormConfigRepository.FirstOrDefault(x => x.Id == id);
        // The update is issued only when the flag actually changes.
        if (config is not null && !config.IsInUse)
        {
            config.IsInUse = true;
            _dynamicFormConfigRepository.Update(config);
        }
    }

    /// <summary>
    /// Asynchronous counterpart of SetInUse with the same rules.
    /// </summary>
    public async Task SetInUseAsync(long id)
    {
        using var unitOfWork = CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete);
        var config = await _dynamicFormConfigRepository.FirstOrDefaultAsync(x => x.Id == id);
        if (config is not null && !config.IsInUse)
        {
            config.IsInUse = true;
            await _dynamicFormConfigRepository.UpdateAsync(config);
        }
    }
}

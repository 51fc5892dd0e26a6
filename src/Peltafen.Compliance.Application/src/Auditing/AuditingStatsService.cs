/*
 * Base class for the pluggable auditing statistics services that the application service finds by
 * ServiceName. Subclasses supply ServiceName and GetStatsAsync, and may override Order, which
 * defaults to 0. Its dependencies are settable properties whose getters throw AbpException while
 * unset, so each must be assigned before use. The L overloads turn localization keys into text,
 * using the "Auditing" source unless LocalizationSourceName is changed.
 */
using Abp;
using Abp.AutoMapper;
using Abp.Configuration;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Events.Bus.Entities;
using Abp.Localization;
using Abp.Notifications;
using Abp.Threading.BackgroundWorkers;
using Abp.Timing;
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Extensions;
using Abp.Reflection.Extensions;
using Peltafen.Compliance.Configuration;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.Auditing;

public abstract class AuditingStatsService
    : IAuditingStatsService
{
    public abstract string ServiceName { get; }

    private IDbContextProvider<ComplianceDbContext> _dbContextProvider;

    /// <summary>
    /// Goes through the guarded UnitOfWorkManager getter, so it throws if that manager was never
    /// set.
    /// </summary>
    public IActiveUnitOfWork CurrentUnitOfWork => UnitOfWorkManager.Current;

    public IDbContextProvider<ComplianceDbContext> DbContextProvider
    {
        get
        {
            if (_dbContextProvider == null)
            {
                throw new AbpException("Must set DbContextProvider before use it.");
            }

            return _dbContextProvider;
        }
        set => _dbContextProvider = value;
    }

    private IFeatureChecker _featureChecker;

    public IFeatureChecker FeatureChecker
    {
        get
        {
            if (_featureChecker == null)
            {
                throw new AbpException("Must set FeatureChecker before use it.");
            }

            return _featureChecker;
        }
        set => _featureChecker = value;
    }

    private ILocalizationManager _localizationManager;

    public ILocalizationManager LocalizationManager
    {
        get
        {
            if (_localizationManager == null)
            {
                throw new AbpException("Must set LocalizationManager before use it.");
            }

            return _localizationManager;
        }
        set => _localizationManager = value;
    }

    private ISettingManager _settingManager;

    public ISettingManager SettingManager
    {
        get
        {
            if (_settingManager == null)
            {
                throw new AbpException("Must set SettingManager before use it.");
            }

            return _settingManager;
        }
        set => _settingManager = value;
    }

    private IUnitOfWorkManager _unitOfWorkManager;

    public IUnitOfWorkManager UnitOfWorkManager
    {
        get
        {
            if (_unitOfWorkManager == null)
            {
                throw new AbpException("Must set UnitOfWorkManager before use it.");
            }

            return _unitOfWorkManager;
        }
        set => _unitOfWorkManager = value;
    }

    /// <summary>
    /// Formats the localized text with string.Format. If "Key" maps to "{0} events", L("Key", 5)
    /// gives "5 events".
    /// </summary>
    public string L(string name, params object[] args)
    {
        return string.Format(L(name), args);
    }

    public string L(string name)
    {
        return LocalizationManager.GetString(LocalizationSourceName, name);
    }

    /// <summary>
    /// A call with exactly two strings binds to L(sourceName, name), not to this params overload.
    /// So L("Key", "x") reads "Key" as a source name.
    /// </summary>
    public string L(string sourceName, string name, params object[] args)
    {
        return string.Format(L(sourceName, name), args);
    }

    public string L(string sourceName, string name)
    {
        return LocalizationManager.GetString(sourceName, name);
    }

    public abstract Task<AuditingStats> GetStatsAsync(int? tenantId);

    public string LocalizationSourceName { get; set; } = "Auditing";

    /// <summary>
    /// The hub listing sorts ascending on this value, so lower numbers come first.
    /// </summary>
    public virtual int Order => 0;
}

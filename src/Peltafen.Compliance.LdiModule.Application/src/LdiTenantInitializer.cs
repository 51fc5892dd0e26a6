/*
 * Copies a tenant's retention settings and search configurations onto another tenant.
 * InitializeTenantAsync first reads both kinds of data under the source tenant in one unit of work
 * and keeps them in local variables. It then writes them under the target tenant in a second,
 * separate unit of work. Only non-blank setting values are written, and a search configuration is
 * skipped when the target already has one with the same Name. The second unit of work is completed
 * only after every write and the final save succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.LdiModule
{
    public class LdiTenantInitializer : ITenantInitializer
    {
        private readonly ILogger _logger;
        private readonly ISettingManager _settingManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IRepository<SearchConfiguration, long> _searchConfigurationRepo;

        public LdiTenantInitializer(
              ILogger logger
            , ISettingManager settingsManager
            , IUnitOfWorkManager unitOfWorkManager
            , IRepository<SearchConfiguration, long> searchConfigurationRepo)
        {
            // Each dependency is required; a null argument fails construction with an
            // ArgumentNullException that names it.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _settingManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _unitOfWorkManager = unitOfWorkManager ?? throw new ArgumentNullException(nameof(unitOfWorkManager));
            _searchConfigurationRepo = searchConfigurationRepo ?? throw new ArgumentNullException(nameof(searchConfigurationRepo));
        }

        public int Order => 1000;

        public async Task InitializeTenantAsync(int fromTenantId, int toTenantId)
        {
            _logger.Info($"{GetType().FullName}.{nameof(InitializeTenantAsync)}");
            _logger.Info($"Inicializando configuración de suscriptor de: {fromTenantId} a: {toTenantId}.");

            _logger.Info("Recuperando información de la plantilla ...");

            IDictionary<string, string> settings;
            IList<SearchConfiguration> configurations;

            // Read phase: SetTenantId switches the current unit of work to the source tenant, so
            // the setting reads and the repository query run against it. The results are held in
            // memory for the write phase below.
            using (var uow = _unitOfWorkManager.Begin())
            {
                using (_unitOfWorkManager.Current.SetTenantId(fromTenantId))
                {
                    settings = new Dictionary<string, string>
                    {
                          ["Ldi.Tenant.ApiSearchRetention"] = await _settingManager.GetSettingValueForTenantAsync("Ldi.Tenant.ApiSearchRetention", fromTenantId)
                        , ["Ldi.Tenant.OnLineSearchesRetention"] = await _settingManager.GetSettingValueForTenantAsync("Ldi.Tenant.OnLineSearchesRetention", fromTenantId)
                    };

                    // AsNoTracking because these rows are only read and copied, never updated; the
                    // explicit TenantId predicate limits the results to the source tenant.
                    configurations = await _searchConfigurationRepo
                        .GetAll().AsNoTracking()
                        .Where(x => x.TenantId == fromTenantId)
                        .ToListAsync();

                    uow.Complete();
                }
            }

            _logger.Info($"Preparando suscriptor: {toTenantId} ...");

            // RequiresNew starts a separate transaction for the writes, so they commit or roll
            // back on their own, apart from any surrounding unit of work.
            using (var uow = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
            {
                using (_unitOfWorkManager.Current.SetTenantId(toTenantId))
                {
                    // Set only after every step has succeeded. If anything throws, the finally
                    // block skips CompleteAsync and the unit of work is disposed uncompleted, so
                    // none of the writes are committed.
                    var completado = false;
                    try
                    {
                        _logger.Info("Copiando settings ...");
                        foreach (var pair in settings)
                        {
                            // A blank template value is not written, so the target keeps whatever
                            // value it already has for that key.
                            if (pair.Value.IsPresent())
                                await _settingManager.ChangeSettingForTenantAsync(toTenantId, pair.Key, pair.Value);
                        }
                        _logger.Info("Settings copiados.");

                        _logger.Info("Copiando configuraciones de búsqueda ...");
                        foreach (var configuration in configurations)
                        {
                            // Looks up a configuration by Name in the target tenant. An existing
                            // match is left unchanged, so running this again does not add
                            // duplicates for names that were already saved.
                            var existente = await _searchConfigurationRepo
                                .FirstOrDefaultAsync(x => x.TenantId == toTenantId && x.Name == configuration.Name);
                            if (existente != null) continue;

                            // A new entity whose Id is left unset. It copies the listed fields and
                            // sets TenantId to the target tenant.
                            await _searchConfigurationRepo.InsertAsync(new SearchConfiguration
                            {
                                  TenantId = toTenantId
                                , Name = configuration.Name
                                , IsDefault = configuration.IsDefault
                                , FactorSimilitud = configuration.FactorSimilitud
                                , FactorSimilitudInverso = configuration.FactorSimilitudInverso
                                , RequireNameAndDocument = configuration.RequireNameAndDocument
                                , SerializedSources = configuration.SerializedSources
                                , BulletinsSearchConfig = configuration.BulletinsSearchConfig
                            });
                        }
                        // Flushes the inserts before the success flag is set, so a failed save
                        // also leaves the unit of work uncompleted.
                        await _unitOfWorkManager.Current.SaveChangesAsync();
                        _logger.Info("Configuraciones de búsqueda copiadas.");

                        _logger.Info($"Finalizada la inicialización del suscriptor: {toTenantId} desde el suscriptor: {fromTenantId}.");
                        completado = true;
                    }
                    finally
                    {
                        if (completado)
                            await uow.CompleteAsync();
                    }
                }
            }
        }
    }
}

/*
 * Copies the SOS module's configuration from a template tenant (fromTenantId) into another tenant
 * (toTenantId). InitializeTenantAsync first runs a settings phase, then four copy steps in a fixed
 * order: currencies, thresholds, accumulator configurations and account-person opening
 * configurations. Each step reads the source rows without tracking in one unit of work scoped to
 * the source tenant. It then writes in a separate RequiresNew unit of work scoped to the target
 * tenant and skips any row whose Name already exists there. References to lookup rows (Descriptive
 * entries and Empresa) are not copied as raw ids but found again in the target tenant by
 * Description or Name, and references with no match are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule
{
    public class SosTenantInitializer : ITenantInitializer
    {
        private readonly ILogger _logger;
        private readonly ISettingManager _settingManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        /// <summary>
        /// Descriptive rows are lookup entries grouped by PartitionKey; their ids differ between
        /// tenants, so they are matched across tenants by Description.
        /// </summary>
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        /// <summary>
        /// Companies are looked up in the target tenant by Name when copying opening
        /// configurations.
        /// </summary>
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<SosAcumulatorConfiguration, long> _sosAcumulatorConfigurationRepository;
        private readonly IRepository<SosAperturacionOperacionCuentaPersonConfig, long> _sosAperturacionOperacionCuentaPersonConfigRepository;
        private readonly IRepository<SosMoneda, long> _sosMonedaRepository;
        private readonly IRepository<SosUmbral, long> _sosUmbralRepository;

        /// <summary>
        /// All collaborators are injected and stored unchanged; the class keeps no other state, so
        /// each copy method depends only on its two tenant id arguments.
        /// </summary>
        public SosTenantInitializer(ILogger logger,
            ISettingManager settingsManager,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<Descriptive, long> descriptiveRepository,
            IRepository<Empresa> empresaRepository,
            IRepository<SosAcumulatorConfiguration, long> sosAcumulatorConfigurationRepository,
            IRepository<SosAperturacionOperacionCuentaPersonConfig, long> sosAperturacionOperacionCuentaPersonConfigRepository,
            IRepository<SosMoneda, long> sosMonedaRepository,
            IRepository<SosUmbral, long> sosUmbralRepository)
        {
            _logger = logger;
            _settingManager = settingsManager;
            _unitOfWorkManager = unitOfWorkManager;
            _descriptiveRepository = descriptiveRepository;
            _empresaRepository = empresaRepository;
            _sosAcumulatorConfigurationRepository = sosAcumulatorConfigurationRepository;
            _sosAperturacionOperacionCuentaPersonConfigRepository = sosAperturacionOperacionCuentaPersonConfigRepository;
            _sosMonedaRepository = sosMonedaRepository;
            _sosUmbralRepository = sosUmbralRepository;
        }

        public int Order => 1000;

        /// <summary>
        /// Copies every non-deleted accumulator configuration from the source tenant and rewrites
        /// the operation-type ids inside SerializedOpTypes so they point at the target tenant's own
        /// "Sos.TipoOperacion" entries.
        /// </summary>
        private async Task CopyAcumulatorConfigurationAsync(int fromTenantId, int toTenantId)
        {
            _logger.Info($"Recuperando acumuladores de la plantilla ...");
            List<Descriptive> frOpTypes;
            List<SosAcumulatorConfiguration> acumulators;
            using (var uow = _unitOfWorkManager.Begin())
            {
                // SetTenantId switches the data filters to the source tenant; the queries below
                // also filter on TenantId explicitly.
                using (var uowt = _unitOfWorkManager.Current.SetTenantId(fromTenantId))
                {
                    // The source operation types are loaded so that ids found in an accumulator's
                    // serialized op types can be turned into descriptions.
                    frOpTypes = await _descriptiveRepository.GetAll().AsNoTracking()
                        .Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == fromTenantId)
                        .ToListAsync();

                    acumulators = await _sosAcumulatorConfigurationRepository.GetAll().AsNoTracking()
                        .Where(x => x.TenantId == fromTenantId && !x.IsDeleted)
                        .ToListAsync();

                    // The read unit of work is completed before the write phase opens, so the
                    // source data is fully loaded into memory lists by then.
                    await uow.CompleteAsync();
                }
            }

            // RequiresNew gives the writes their own transaction, committed at CompleteAsync. Once
            // a step finishes, its rows stay committed even if a later step throws.
            using (var uow_new = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
            {
                using (var uowt_new = _unitOfWorkManager.Current.SetTenantId(toTenantId))
                {
                    _logger.Info($"Copiando acumuladores ...");

                    // The target's operation types are loaded once and reused for every
                    // accumulator rather than queried per entry.
                    var toOpTypes = await _descriptiveRepository.GetAll().AsNoTracking()
                        .Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == toTenantId)
                        .ToListAsync();

                    foreach (var acum in acumulators)
                    {
                        // An accumulator is matched by Name only; if the target already has one
                        // with that name it is left as is and not updated, so running the
                        // initializer again does not duplicate it.
                        if (!await _sosAcumulatorConfigurationRepository.GetAll()
                            .AnyAsync(x => x.Name == acum.Name && x.TenantId == toTenantId))
                        {
                            // An empty array is passed as the fallback value, so an accumulator
                            // without usable op types still gets copied with an empty list.
                            var frOpTypesToAcum = acum.SerializedOpTypes.DeserializeFromJson<SosAcumulatorConfigurationOpType[]>(Array.Empty<SosAcumulatorConfigurationOpType>());
                            var toOpTypesToAcum = new List<SosAcumulatorConfigurationOpType>(frOpTypesToAcum.Length);
                            foreach (var frAcumOpType in frOpTypesToAcum)
                            {
                                // Worked example: a source entry with OpTypeId 15 whose
                                // Description is "Depósito" becomes an entry with the target's
                                // "Depósito" id, say 42, and keeps its Operation. If the id is
                                // missing in the source or the description is missing in the
                                // target, the entry is silently dropped, so the copy can end up
                                // with fewer op types than the original.
                                var frOpType = frOpTypes.FirstOrDefault(x => x.Id == frAcumOpType.OpTypeId);
                                if (frOpType != null)
                                {
                                    var toOpType = toOpTypes.FirstOrDefault(x => x.Description == frOpType.Description);
                                    if (toOpType != null)
                                    {
                                        toOpTypesToAcum.Add(new SosAcumulatorConfigurationOpType
                                        {
                                            Operation = frAcumOpType.Operation,
                                            OpTypeId = toOpType.Id,
                                        });
                                    }
                                }
                            }

                            // The new entity gets no Id from the source, so the target row
                            // receives its own key. The period flags, retention flags, risk level,
                            // columns and documentation are copied verbatim; only the op-type list
                            // is rebuilt.
                            await _sosAcumulatorConfigurationRepository.InsertAsync(new SosAcumulatorConfiguration
                            {
                                TenantId = toTenantId,
                                Name = acum.Name,
                                Business = acum.Business,
                                Diario = acum.Diario,
                                Mensual = acum.Mensual,
                                Bimestral = acum.Bimestral,
                                Trimestral = acum.Trimestral,
                                Cuatrimestral = acum.Cuatrimestral,
                                Semestral = acum.Semestral,
                                Anual = acum.Anual,
                                MantenerDiario = acum.MantenerDiario,
                                MantenerMensual = acum.MantenerMensual,
                                MantenerBimestral = acum.MantenerBimestral,
                                MantenerTrimestral = acum.MantenerTrimestral,
                                MantenerCuatrimestral = acum.MantenerCuatrimestral,
                                MantenerSemestral = acum.MantenerSemestral,
                                MantenerAnual = acum.MantenerAnual,
                                RiskLevel = acum.RiskLevel,
                                SerializedOpTypes = toOpTypesToAcum.ToArray().SerializeToJson(),
                                SerializedColumns = acum.SerializedColumns,
                                Documentation = acum.Documentation,
                            });
                        }
                    }

                    await uow_new.CompleteAsync();
                    _logger.Info($"Acumuladores copiadas.");
                }
            }
        }

        /// <summary>
        /// Copies the non-deleted opening configurations. Relation-type and signer-type filters are
        /// remapped through Descriptive descriptions, and the company is remapped by name.
        /// </summary>
        private async Task CopyAperturacionOperacionCuentaPersonConfigurationAsync(int fromTenantId, int toTenantId)
        {
            _logger.Info($"Recuperando aperturaciones de la plantilla ...");
            List<Descriptive> frTiposRelacion;
            List<Descriptive> frTiposFirmante;
            List<SosAperturacionOperacionCuentaPersonConfig> aperturaciones;
            using (var uow = _unitOfWorkManager.Begin())
            {
                using (var uowt = _unitOfWorkManager.Current.SetTenantId(fromTenantId))
                {
                    // Two Descriptive partitions are loaded separately because the two filters
                    // hold ids from different partitions.
                    frTiposRelacion = await _descriptiveRepository.GetAll().AsNoTracking()
                        .Where(x => x.PartitionKey == "Sos.TipoRelacionCuentaPerson" && x.TenantId == fromTenantId)
                        .ToListAsync();

                    frTiposFirmante = await _descriptiveRepository.GetAll().AsNoTracking()
                        .Where(x => x.PartitionKey == "Sos.TipoFirmanteCuentaPerson" && x.TenantId == fromTenantId)
                        .ToListAsync();

                    // Include loads each configuration's Empresa, so its Name can still be read in
                    // the write phase after this unit of work has ended.
                    aperturaciones = await _sosAperturacionOperacionCuentaPersonConfigRepository
                        .GetAll()
                        .AsNoTracking()
                        .Include(p => p.Empresa)
                        .Where(x => x.TenantId == fromTenantId && !x.IsDeleted)
                        .ToListAsync();

                    await uow.CompleteAsync();
                }
            }

            using (var uow_new = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
            {
                using (var uowt_new = _unitOfWorkManager.Current.SetTenantId(toTenantId))
                {
                    _logger.Info($"Copiando aperturaciones ...");

                    // The target lookups are loaded once, before the loop, and matched by
                    // Description just like the source lookups.
                    var toTiposRelacion = await _descriptiveRepository.GetAll().AsNoTracking()
                        .Where(x => x.PartitionKey == "Sos.TipoRelacionCuentaPerson" && x.TenantId == toTenantId)
                        .ToListAsync();

                    var toTiposFirmante = await _descriptiveRepository.GetAll().AsNoTracking()
                        .Where(x => x.PartitionKey == "Sos.TipoFirmanteCuentaPerson" && x.TenantId == toTenantId)
                        .ToListAsync();

                    foreach (var aper in aperturaciones)
                    {
                        // Matching by Name makes the step skip configurations already present in
                        // the target, without updating them.
                        if (!await _sosAperturacionOperacionCuentaPersonConfigRepository.GetAll()
                            .AnyAsync(x => x.Name == aper.Name && x.TenantId == toTenantId))
                        {
                            // Relation-type ids are remapped one by one in the same way as
                            // accumulator op types; ids with no match in either tenant are dropped
                            // from the filter.
                            var frApertTiposRelacion = aper.SerializedTipoRelacionFilter.DeserializeFromJson<long[]>(Array.Empty<long>());
                            var toTiposRelacionAper = new List<long>(frApertTiposRelacion.Length);
                            foreach (var frApertTipoRelacion in frApertTiposRelacion)
                            {
                                var frTipoRelacion = frTiposRelacion.FirstOrDefault(x => x.Id == frApertTipoRelacion);
                                if (frTipoRelacion != null)
                                {
                                    var toTipoRelacion = toTiposRelacion.FirstOrDefault(x => x.Description == frTipoRelacion.Description);
                                    if (toTipoRelacion != null)
                                    {
                                        toTiposRelacionAper.Add(toTipoRelacion.Id);
                                    }
                                }
                            }

                            // Signer-type ids are remapped independently of the relation types,
                            // using their own partition.
                            var frApertTiposFirmante = aper.SerializedTipoFirmanteFilter.DeserializeFromJson<long[]>(Array.Empty<long>());
                            var toTiposFirmanteAper = new List<long>(frApertTiposFirmante.Length);
                            foreach (var frApertTipoFirmante in frApertTiposFirmante)
                            {
                                var frTipoFirmante = frTiposFirmante.FirstOrDefault(x => x.Id == frApertTipoFirmante);
                                if (frTipoFirmante != null)
                                {
                                    var toTipoFirmante = toTiposFirmante.FirstOrDefault(x => x.Description == frTipoFirmante.Description);
                                    if (toTipoFirmante != null)
                                    {
                                        toTiposFirmanteAper.Add(toTipoFirmante.Id);
                                    }
                                }
                            }

                            // The company is matched by Name within the target tenant; this query
                            // runs synchronously, unlike the other lookups.
                            var toEmpresa = _empresaRepository.GetAll()
                                .FirstOrDefault(x => x.Name == aper.Empresa.Name && x.TenantId == toTenantId);

                            // When no company with that name exists in the target, the whole
                            // configuration is skipped, whereas unmatched relation or signer types
                            // only shrink the filters.
                            if (toEmpresa != null)
                            {
                                await _sosAperturacionOperacionCuentaPersonConfigRepository.InsertAsync(new SosAperturacionOperacionCuentaPersonConfig
                                {
                                    TenantId = toTenantId,
                                    Name = aper.Name,
                                    EmpresaId = toEmpresa.Id,
                                    SerializedTipoRelacionFilter = toTiposRelacionAper.ToArray().SerializeToJson(),
                                    SerializedTipoFirmanteFilter = toTiposFirmanteAper.ToArray().SerializeToJson(),
                                });
                            }
                        }
                    }

                    await uow_new.CompleteAsync();
                    _logger.Info($"Aperturaciones copiadas.");
                }
            }
        }

        /// <summary>
        /// Copies the non-deleted currencies, then points the target's "Sos.Moneda.Local.Id"
        /// setting at the target copy of the source's local currency.
        /// </summary>
        private async Task CopyMonedasAsync(int fromTenantId, int toTenantId)
        {
            _logger.Info($"Recuperando monedas de la plantilla ...");
            string setting_moneda_local_id;
            List<SosMoneda> monedas;
            using (var uow = _unitOfWorkManager.Begin())
            {
                using (var uowt = _unitOfWorkManager.Current.SetTenantId(fromTenantId))
                {
                    // The setting holds the id of a source currency row as a string; it is read
                    // inside the source scope so that the value from the template tenant is used.
                    setting_moneda_local_id = await _settingManager.GetSettingValueForTenantAsync("Sos.Moneda.Local.Id", fromTenantId);

                    monedas = await _sosMonedaRepository.GetAll().AsNoTracking()
                        .Where(x => x.TenantId == fromTenantId && !x.IsDeleted)
                        .ToListAsync();

                    await uow.CompleteAsync();
                }
            }

            using (var uow_new = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
            {
                using (var uowt_new = _unitOfWorkManager.Current.SetTenantId(toTenantId))
                {
                    _logger.Info($"Copiando monedas ...");

                    foreach (var moneda in monedas)
                    {
                        if (!await _sosMonedaRepository.GetAll()
                            .AnyAsync(x => x.Name == moneda.Name && x.TenantId == toTenantId))
                        {
                            // Only Name, Symbol and CountryId are copied; the target currency gets
                            // a new id.
                            await _sosMonedaRepository.InsertAsync(new SosMoneda
                            {
                                TenantId = toTenantId,
                                Name = moneda.Name,
                                Symbol = moneda.Symbol,
                                CountryId = moneda.CountryId
                            });
                        }
                    }

                    // The inserts are flushed here so the new currencies have database ids and can
                    // be found by the query below; without this, a local currency inserted in this
                    // run would not be found and the setting would not be updated.
                    await _unitOfWorkManager.Current.SaveChangesAsync();

                    // Worked example: the source setting is "7", and source currency 7 is named
                    // "Peso". The target currency named "Peso" with id 31 then makes the target
                    // setting "31". If the setting is blank, not numeric, or names a currency
                    // outside the non-deleted source list, the target setting is left unchanged.
                    if (setting_moneda_local_id.IsPresent() && long.TryParse(setting_moneda_local_id, out var id))
                    {
                        var moneda_local = monedas.FirstOrDefault(x => x.Id == id);
                        if (moneda_local != null)
                        {
                            // The match is by name, so a currency that already existed in the
                            // target with the same name is used as the local currency too.
                            var moneda_local_id = _sosMonedaRepository.GetAll()
                                .AsNoTracking()
                                .FirstOrDefault(x => x.TenantId == toTenantId && x.Name == moneda_local.Name);

                            if (moneda_local_id != null)
                            {
                                await _settingManager.ChangeSettingForTenantAsync(toTenantId,
                                    "Sos.Moneda.Local.Id",
                                    Convert.ToString(moneda_local_id.Id));
                            }
                        }
                    }

                    // Completing here commits both the currency inserts and the setting change
                    // together.
                    await uow_new.CompleteAsync();
                    _logger.Info($"Monedas copiadas.");
                }
            }
        }

        /// <summary>
        /// Copies the non-deleted thresholds by Name and Value, skipping names the target already
        /// has; no lookup remapping is needed.
        /// </summary>
        private async Task CopyUmbralesAsync(int fromTenantId, int toTenantId)
        {
            _logger.Info($"Recuperando umbrales de la plantilla ...");
            List<SosUmbral> umbrales;
            using (var uow = _unitOfWorkManager.Begin())
            {
                using (var uowt = _unitOfWorkManager.Current.SetTenantId(fromTenantId))
                {
                    umbrales = await _sosUmbralRepository.GetAll().AsNoTracking()
                        .Where(x => x.TenantId == fromTenantId && !x.IsDeleted)
                        .ToListAsync();

                    await uow.CompleteAsync();
                }
            }

            using (var uow_new = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
            {
                using (var uowt_new = _unitOfWorkManager.Current.SetTenantId(toTenantId))
                {
                    _logger.Info($"Copiando umbrales ...");

                    foreach (var umbral in umbrales)
                    {
                        if (!await _sosUmbralRepository.GetAll()
                            .AnyAsync(x => x.Name == umbral.Name && x.TenantId == toTenantId))
                        {
                            // The new threshold gets its own id; only its name and numeric value
                            // come from the source.
                            await _sosUmbralRepository.InsertAsync(new SosUmbral
                            {
                                TenantId = toTenantId,
                                Name = umbral.Name,
                                Value = umbral.Value
                            });
                        }
                    }

                    await uow_new.CompleteAsync();
                    _logger.Info($"Umbrales copiadas.");
                }
            }
        }

        /// <summary>
        /// Entry point of the initializer. It runs the settings phase, then the four copy steps one
        /// after another, each awaited before the next starts.
        /// </summary>
        public async Task InitializeTenantAsync(int fromTenantId, int toTenantId)
        {
            _logger.Info($"{GetType().FullName}.InitializeTenantAsync");
            _logger.Info($"Inicializando configuración de suscriptor de: {fromTenantId} a: {toTenantId}.");
            _logger.Info($"Recuperando settings de la plantilla ...");
            Dictionary<string, string> settings;
            // The settings dictionary is filled in the source scope and applied later in the
            // target scope, following the same read-then-write pattern as the copy steps.
            using (var uow = _unitOfWorkManager.Begin())
            {
                using (var uowt = _unitOfWorkManager.Current.SetTenantId(fromTenantId))
                {
                    settings = new Dictionary<string, string>();
                    await uow.CompleteAsync();
                }
            }

            // The settings are written in their own RequiresNew transaction, separate from the
            // data copies that follow.
            using (var uow_new = _unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
            {
                using (var uowt_new = _unitOfWorkManager.Current.SetTenantId(toTenantId))
                {
                    _logger.Info($"Copiando settings ...");
                    foreach (var keyPair in settings)
                    {
                        // Entries with a blank value are skipped, so they do not overwrite what
                        // the target tenant already has.
                        if (keyPair.Value.IsPresent())
                            await _settingManager.ChangeSettingForTenantAsync(toTenantId, keyPair.Key, keyPair.Value);
                    }
                    _logger.Info($"Settings copiados.");
                    await uow_new.CompleteAsync();
                }
            }

            // Each step opens and commits its own transactions. An exception in one step stops the
            // steps after it, while the steps before it stay committed.
            await CopyMonedasAsync(fromTenantId, toTenantId);
            await CopyUmbralesAsync(fromTenantId, toTenantId);
            await CopyAcumulatorConfigurationAsync(fromTenantId, toTenantId);
            await CopyAperturacionOperacionCuentaPersonConfigurationAsync(fromTenantId, toTenantId);
            _logger.Info($"Finalizada la inicialización del suscriptor: {toTenantId} desde el suscriptor: {fromTenantId}.");
        }
    }
}

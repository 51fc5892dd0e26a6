/*
 * Manages a tenant's accumulator configurations: create or update, delete, and a paged list, all
 * under a tenant-side permission check. Every query is scoped to the tenant id that the current
 * session resolves. Create/update and listing turn off the soft-delete filter, so deleted rows
 * take part in name uniqueness, lookup by Id and the deleted-items view. Create/update validates
 * first, then changes or inserts through the current unit of work and flushes it while the filter
 * is still off.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Microsoft.AspNetCore.Mvc;
using Abp.UI;
using AutoMapper;
using System.Text.Json;
using System;
using Microsoft.Extensions.DependencyInjection;
using System.Data;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;

using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.SosModule.Universal;

using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Parameterization;
using Peltafen.Compliance.Parameterization.Geo;
using Peltafen.Compliance.Data.Capture;
using Peltafen.Compliance.Workflows;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.RiskMatrix.Parametrization;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Capture;

namespace Peltafen.Compliance.SosModule {
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Sos.Tenant.ParametrizationManager")]
    public partial class SosParametrizationApplicationService : SosApplicationServiceBase, ISosParametrizationApplicationService
    {
        #region Campos

        /// <summary>
        /// Repositories and job launchers come from the dependency-injection container through the
        /// constructor and are held read-only for the service's lifetime.
        /// </summary>
        private readonly IRepository<User, long> _userRepository;
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Country, long> _countryRepository;
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        private readonly IRepository<ImportConfiguration, long> _importConfigurationRepository;
        private readonly IRepository<WorkflowDefinition, string> _workflowDefinitionRepository;
        private readonly IRepository<MatrixConfiguration, long> _matrixConfigurationRepository;
        private readonly IRepository<SosMoneda, long> _sosMonedaRepository;
        private readonly IRepository<SosAcumulatorConfiguration, long> _sosAcumulatorConfigurationRepository;
        private readonly IRepository<SosAcumulator, string> _sosAcumulatorRepository;
        private readonly IRepository<SosAlertConfiguration, long> _sosAlertConfigurationRepository;
        private readonly IRepository<SosAlertScheduleConfiguration, long> _sosAlertScheduleConfigurationRepository;
        private readonly IRepository<SosCaptureConfiguration, long> _sosCaptureConfigurationRepository;
        private readonly IRepository<SosAperturacionOperacionCuentaPersonConfig, long> _sosAperturacionOperacionCuentaPersonConfigRepository;
        private readonly IRepository<SosUmbral, long> _sosUmbralRepository;

        private readonly CaptureJobLauncher _captureJobLauncher;
        private readonly AlertGenerationJobLauncher _alertGenerationJobLauncher;
        private readonly AuditoriaIncumplimientoJobLauncher _auditoriaIncumplimientoJobLauncher;

        #endregion

        #region Ctor

        public SosParametrizationApplicationService(
            IRepository<User, long> userRepository, IRepository<Empresa> empresaRepository, IRepository<Country, long> countryRepository,
            IRepository<Descriptive, long> descriptiveRepository, IRepository<ImportConfiguration, long> importConfigurationRepository,
            IRepository<WorkflowDefinition, string> workflowDefinitionRepository, IRepository<MatrixConfiguration, long> matrixConfigurationRepository,
            IRepository<SosMoneda, long> sosMonedaRepository, IRepository<SosAcumulatorConfiguration, long> sosAcumulatorConfigurationRepository,
            IRepository<SosAcumulator, string> sosAcumulatorRepository, IRepository<SosAlertConfiguration, long> sosAlertConfigurationRepository,
            IRepository<SosAlertScheduleConfiguration, long> sosAlertScheduleConfigurationRepository, IRepository<SosCaptureConfiguration, long> sosCaptureConfigurationRepository,
            IRepository<SosAperturacionOperacionCuentaPersonConfig,long> sosApertiracionOperacionCuentaPersonConfigRepository,
            IRepository<SosUmbral,long> sosUmbralRepository,
            CaptureJobLauncher captureJobLauncher, AlertGenerationJobLauncher alertGenerationJobLauncher, AuditoriaIncumplimientoJobLauncher auditoriaIncumplimientoJobLauncher)
        {
            _userRepository = userRepository;
            _empresaRepository = empresaRepository;
            _countryRepository = countryRepository;
            _descriptiveRepository = descriptiveRepository;
            _importConfigurationRepository = importConfigurationRepository;
            _workflowDefinitionRepository = workflowDefinitionRepository;
            _matrixConfigurationRepository = matrixConfigurationRepository;
            _sosMonedaRepository = sosMonedaRepository;
            _sosAcumulatorConfigurationRepository = sosAcumulatorConfigurationRepository;
            _sosAcumulatorRepository = sosAcumulatorRepository;
            _sosAlertConfigurationRepository = sosAlertConfigurationRepository;
            _sosAlertScheduleConfigurationRepository = sosAlertScheduleConfigurationRepository;
            _sosCaptureConfigurationRepository = sosCaptureConfigurationRepository;
            _sosAperturacionOperacionCuentaPersonConfigRepository = sosApertiracionOperacionCuentaPersonConfigRepository;
            _sosUmbralRepository = sosUmbralRepository;

            _captureJobLauncher = captureJobLauncher;
            _alertGenerationJobLauncher = alertGenerationJobLauncher;
            _auditoriaIncumplimientoJobLauncher = auditoriaIncumplimientoJobLauncher;
        }

        #endregion

        #region Capitulo - Acumuladores
        /// <summary>
        /// Updates when Id is positive and inserts when Id is null or not positive. Because the
        /// soft-delete filter is off, a soft-deleted configuration can be edited by Id, and its
        /// name still blocks a new one.
        /// </summary>
        [HttpPost]
        public async Task CreateOrUpdateAcumulador(SosAcumulatorConfigurationEditInput input) {
            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete)) {

                // Uniqueness is checked before op types, so input with a duplicate name and no op
                // types fails with the duplicate message.
                await ValidateUniqueKey(tenantId, input);

                // A null or empty op-type array is rejected on both paths, so every stored
                // configuration has at least one op type.
                if (input.OpTypes == null || input.OpTypes.Length == 0) {
                    throw new UserFriendlyException(L("SosAcumulatorConfiguration.Val.NoOpTypes"));
                }

                if (input.Id != null && input.Id > 0) {
                    // Matching on tenant as well as Id means an Id that belongs to another tenant
                    // gives NotFound and is never updated.
                    var item = await _sosAcumulatorConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                    if (item == null) {
                        throw new UserFriendlyException(L("SosAcumulatorConfiguration.Msg.NotFound"));
                    }

                    item.Name = input.Name;

                    // WriteSecurity: No se puede modificar estas propiedades si ya fue ejecutado al menos una vez el acumulador
                    bool canUpdateWriteSecurityModificableFields = !item.StartedOnUtc.HasValue;
                    // StartedOnUtc is null until the accumulator has run. Once it is set,
                    // Business, the period flags, SkipPersonId, op types and columns keep their
                    // stored values without raising an error. Name, the Mantener flags, RiskLevel
                    // and Documentation are written in either case.
                    if (canUpdateWriteSecurityModificableFields) {
                        item.Business = input.Business;
                        item.Diario = input.Diario;
                        item.Mensual = input.Mensual;
                        item.Bimestral = input.Bimestral;
                        item.Trimestral = input.Trimestral;
                        item.Cuatrimestral = input.Cuatrimestral;
                        item.Semestral = input.Semestral;
                        item.Anual = input.Anual;
                        item.SkipPersonId = input.SkipPersonId;
                        item.SerializedOpTypes = input.OpTypes.SerializeToJson();
                        // Null or empty Columns are stored as null rather than as an empty JSON
                        // array.
                        item.SerializedColumns = input.Columns != null && input.Columns.Length > 0 ? input.Columns.SerializeToJson() : null;
                    }
                    item.MantenerDiario = input.MantenerDiario;
                    item.MantenerMensual = input.MantenerMensual;
                    item.MantenerBimestral = input.MantenerBimestral;
                    item.MantenerTrimestral = input.MantenerTrimestral;
                    item.MantenerCuatrimestral = input.MantenerCuatrimestral;
                    item.MantenerSemestral = input.MantenerSemestral;
                    item.MantenerAnual = input.MantenerAnual;
                    item.RiskLevel = input.RiskLevel;
                    item.Documentation = input.Documentation;

                    // The entity was loaded in this unit of work, so the update is only written at
                    // the SaveChangesAsync call below.
                    item = await _sosAcumulatorConfigurationRepository.UpdateAsync(item);
                }
                else {
                    // A new configuration has no StartedOnUtc, so every field stays editable until
                    // its first run.
                    await _sosAcumulatorConfigurationRepository.InsertAsync(new SosAcumulatorConfiguration {
                        TenantId = tenantId,
                        Name = input.Name,
                        Business = input.Business,
                        Diario = input.Diario,
                        Mensual = input.Mensual,
                        Bimestral = input.Bimestral,
                        Trimestral = input.Trimestral,
                        Cuatrimestral = input.Cuatrimestral,
                        Semestral = input.Semestral,
                        Anual = input.Anual,
                        MantenerDiario = input.MantenerDiario,
                        MantenerMensual = input.MantenerMensual,
                        MantenerBimestral = input.MantenerBimestral,
                        MantenerTrimestral = input.MantenerTrimestral,
                        MantenerCuatrimestral = input.MantenerCuatrimestral,
                        MantenerSemestral = input.MantenerSemestral,
                        MantenerAnual = input.MantenerAnual,
                        SkipPersonId = input.SkipPersonId,
                        SerializedOpTypes = input.OpTypes.SerializeToJson(),
                        SerializedColumns = input.Columns != null && input.Columns.Length > 0 ? input.Columns.SerializeToJson() : null,
                        RiskLevel = input.RiskLevel,
                        Documentation = input.Documentation
                    });
                }

                // The flush runs inside the using block, so it happens while the soft-delete
                // filter is still disabled.
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Names are compared by equality within the tenant, and soft-deleted rows count because
        /// the caller has disabled the filter. On update the row's own Id is excluded. Example:
        /// saving configuration 5 with its current name "A" passes, but renaming configuration 6 to
        /// "A" throws Duplicated.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, SosAcumulatorConfigurationEditInput input) {
            SosAcumulatorConfiguration exists = null;
            if (input.Id != null && input.Id > 0) {
                exists = await _sosAcumulatorConfigurationRepository.FirstOrDefaultAsync(x => x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId);
                if (exists != null) {
                    throw new UserFriendlyException(L("SosAcumulatorConfiguration.Msg.Duplicated"));
                }
                return;
            }
            exists = await _sosAcumulatorConfigurationRepository.FirstOrDefaultAsync(x => x.Name == input.Name && x.TenantId == tenantId);
            if (exists != null) {
                throw new UserFriendlyException(L("SosAcumulatorConfiguration.Msg.Duplicated"));
            }
        }

        /// <summary>
        /// The soft-delete filter stays on here, so a configuration that is already deleted is not
        /// found and gives NotFound instead of being deleted again.
        /// </summary>
        [HttpPost]
        public async Task DeleteAcumulador(EntityDto<long> input) {
            var tenantId = GetCurrentTenantOrCrash();

            // The lookup is tenant-scoped, so an Id from another tenant is reported as not found.
            var item = await _sosAcumulatorConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId) 
                ?? throw new UserFriendlyException(L("SosAcumulatorConfiguration.Msg.NotFound"));

            await _sosAcumulatorConfigurationRepository.DeleteAsync(item);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Returns the total match count together with one sorted page of DTOs.
        /// </summary>
        [HttpPost]
        public async Task<PagedResultDto<SosAcumulatorConfigurationDto>> GetAcumuladoresForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input) {
            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete)) {
                // IsDeleted is compared to ShowDeletedItems, so true lists only deleted
                // configurations and false lists only live ones. The two sets never appear
                // together. The name filter is a substring match and is skipped when no filter is
                // given.
                var query = _sosAcumulatorConfigurationRepository
                    .GetAll().AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x => x.Name.Contains(input.Filter));

                // Counting before paging makes the total reflect every match, not just the
                // returned page.
                var totalCount = await query.CountAsync();
                // The Sorting string is parsed as a dynamic ordering expression, and PageBy
                // applies SkipCount and MaxResultCount. Example: SkipCount 20 and MaxResultCount
                // 10 return matches 21 to 30 in that order.
                var items = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();

                // ObjectMapper converts the loaded entities to DTOs after the query has run, so
                // the mapping does not run inside the database query.
                return new PagedResultDto<SosAcumulatorConfigurationDto>(totalCount, ObjectMapper.Map<List<SosAcumulatorConfigurationDto>>(items));
            }
        }
        #endregion
    }
}

/*
 * Manages two kinds of per-tenant settings through one application service: opening-operation
 * account/person configurations and capture configurations. Every public method first resolves the
 * tenant with GetCurrentTenantOrCrash and filters every lookup by that TenantId, so a caller never
 * reaches another tenant's rows. Opening-operation configurations must be unique per tenant by
 * name and by company. They are deleted through the repository, can be restored by Recover, and
 * are listed together with their descriptive labels. Capture configurations store their settings
 * as JSON strings. Saving one schedules its job and hard-deleting one unschedules it, and a
 * capture job can also be launched on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Capture;
using Peltafen.Compliance.SosModule.Parametrization;
using Abp.Runtime.Session;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosParametrizationApplicationService : SosApplicationServiceBase, ISosParametrizationApplicationService
    {
        #region Aperturacion de Operacion

        /// <summary>
        /// Enforces two per-tenant uniqueness rules: the name, and then the company. On edit (Id
        /// greater than 0), the current row is excluded by Id so that saving an unchanged record
        /// passes. A null Id, or an Id of 0 or less, is treated as a create. The name is checked
        /// first, so a clash on both keys reports only the name message.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, SosAperturacionOperacionCuentaPersonConfigEditInput input)
        {
            // Select validation operation (Create/Modify)
            if (input.Id is not null && input.Id > 0)
            {
                var duplicated = await _sosAperturacionOperacionCuentaPersonConfigRepository
                    .FirstOrDefaultAsync(x => x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId);

                if (duplicated is not null)
                    throw new UserFriendlyException(L("SosAperturacionOperacionCuentaPersonConfig.Msg.Duplicated"));

                // int.MinValue is the input's marker for no company. It becomes null, so the query
                // then looks for another row with no company at all. For example, EmpresaId =
                // int.MinValue gives empid = null, and that is rejected if the tenant already has
                // a company-less row.
                var empid = input.EmpresaId == int.MinValue ? (int?)null : input.EmpresaId;
                duplicated = await _sosAperturacionOperacionCuentaPersonConfigRepository
                    .FirstOrDefaultAsync(x => x.Id != input.Id && x.EmpresaId == empid && x.TenantId == tenantId);

                if (duplicated is not null)
                    throw new UserFriendlyException(L("SosAperturacionOperacionCuentaPersonConfig.Msg.Duplicated.Empresa"));
            }
            else
            {
                var duplicated = await _sosAperturacionOperacionCuentaPersonConfigRepository
                    .FirstOrDefaultAsync(x => x.Name == input.Name && x.TenantId == tenantId);

                if (duplicated is not null)
                    throw new UserFriendlyException(L("SosAperturacionOperacionCuentaPersonConfig.Msg.Duplicated"));

                // Same company mapping as the edit branch, but with no Id exclusion, because a new
                // row has nothing to exclude.
                var empid = input.EmpresaId == int.MinValue ? (int?)null : input.EmpresaId;
                duplicated = await _sosAperturacionOperacionCuentaPersonConfigRepository
                    .FirstOrDefaultAsync(x => x.EmpresaId == empid && x.TenantId == tenantId);

                if (duplicated is not null)
                    throw new UserFriendlyException(L("SosAperturacionOperacionCuentaPersonConfig.Msg.Duplicated.Empresa"));
            }
        }


        [HttpPost]
        public async Task DeleteAperturacionOperacionCuentaPerson(EntityDto<long> input)
        {
            // Throws when no tenant is present, so host-level callers cannot delete rows.
            var tenantId = GetCurrentTenantOrCrash();

            var item = await _sosAperturacionOperacionCuentaPersonConfigRepository
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (item is null)
                throw new UserFriendlyException(L("SosAperturacionOperacionCuentaPersonConfig.Msg.NotFound"));

            // DeleteAsync goes through the repository. Recover later clears IsDeleted,
            // DeletionTime and DeleterUserId on these rows, so they are expected to come back as
            // soft-deleted data rather than vanish.
            await _sosAperturacionOperacionCuentaPersonConfigRepository.DeleteAsync(item);

            // Saves immediately so the deletion is written before the request returns.
            await CurrentUnitOfWork.SaveChangesAsync();
        }


        [HttpGet]
        public async Task<SosAperturacionOperacionCuentaPersonConfigEditDto> GetAperturacionOperacionCuentaPersonForEdit(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            // Includes Empresa so the mapped edit DTO can carry company data. Tracking is off
            // because nothing is modified. If no row matches, the mapper is given null.
            var item = await _sosAperturacionOperacionCuentaPersonConfigRepository
                .GetAll()
                .AsNoTracking()
                .Include(x => x.Empresa)
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            return ObjectMapper.Map<SosAperturacionOperacionCuentaPersonConfigEditDto>(item);
        }


        [HttpPost]
        public async Task<PagedResultDto<SosAperturacionOperacionCuentaPersonConfigDto>> GetAperturacionOperacionCuentaPersonForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            // The soft-delete filter is switched off for the whole block. Without that, the
            // deleted rows that ShowDeletedItems asks for could never be returned.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // IsDeleted == ShowDeletedItems makes the list show either only deleted rows or
                // only live ones, never both mixed. The name filter is applied only when Filter
                // has content.
                var query = _sosAperturacionOperacionCuentaPersonConfigRepository
                    .GetAll()
                    .AsNoTracking()
                    .Include(x => x.Empresa)
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x => x.Name.Contains(input.Filter));

                // The count runs before paging, so TotalCount covers every matching row rather
                // than just the returned page.
                var totalCount = await query.CountAsync();
                var items = ObjectMapper.Map<List<SosAperturacionOperacionCuentaPersonConfigDto>>(
                    await query
                        .OrderBy(input.Sorting)
                        .PageBy(input)
                        .ToListAsync());

                // For each row on the page, the stored id arrays TipoRelacionFilter and
                // TipoFirmanteFilter are turned into descriptive records. Each lookup uses its own
                // partition key, skips deleted descriptives and sorts by Description. This costs
                // two extra queries per listed row.
                foreach (var item in items)
                {
                    // Matcheo de revisión de firmantes
                    item.TipoRelacionFilterDescriptives = ObjectMapper.Map<DescriptiveDto[]>(
                        await _descriptiveRepository
                        .GetAll()
                        .AsNoTracking()
                        .Where(x => x.PartitionKey == "Sos.TipoRelacionCuentaPerson"
                            && !x.IsDeleted
                            && item.TipoRelacionFilter.Contains(x.Id))
                        .OrderBy(x => x.Description)
                        .ToArrayAsync());

                    item.TipoFirmanteFilterDescriptives = ObjectMapper.Map<DescriptiveDto[]>(
                        await _descriptiveRepository
                        .GetAll()
                        .AsNoTracking()
                        .Where(x => x.PartitionKey == "Sos.TipoFirmanteCuentaPerson"
                            && !x.IsDeleted
                            && item.TipoFirmanteFilter.Contains(x.Id))
                        .OrderBy(x => x.Description)
                        .ToArrayAsync());
                }

                return new PagedResultDto<SosAperturacionOperacionCuentaPersonConfigDto>(totalCount, items);
            }
        }


        [HttpPost]
        public async Task RecoverAperturacionOperacionCuentaPerson(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            // The filter is disabled so the already-deleted row can be found at all.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var item = await _sosAperturacionOperacionCuentaPersonConfigRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

                if (item is null)
                    throw new UserFriendlyException(L("SosAperturacionOperacionCuentaPersonConfig.Msg.NotFound"));

                // Because the filter is off, the duplicate checks must exclude deleted rows
                // explicitly. Only live rows may block a restore, and the row being restored is
                // skipped by Id.
                var duplicated = await _sosAperturacionOperacionCuentaPersonConfigRepository
                    .FirstOrDefaultAsync(x => x.Id != item.Id && !x.IsDeleted && x.Name == item.Name && x.TenantId == tenantId);

                if (duplicated is not null)
                    throw new UserFriendlyException(L("SosAperturacionOperacionCuentaPersonConfig.Msg.Duplicated"));

                // Compares the stored EmpresaId directly, so a null company here matches other
                // live rows that also have no company. No int.MinValue marker is involved because
                // the value comes from the entity.
                duplicated = await _sosAperturacionOperacionCuentaPersonConfigRepository
                    .FirstOrDefaultAsync(x => x.Id != item.Id && !x.IsDeleted && x.EmpresaId == item.EmpresaId && x.TenantId == tenantId);

                if (duplicated is not null)
                    throw new UserFriendlyException(L("SosAperturacionOperacionCuentaPersonConfig.Msg.Duplicated.Empresa"));

                // Clears all three deletion fields together so the restored row shows no trace of
                // its deletion.
                item.IsDeleted = false;
                item.DeletionTime = null;
                item.DeleterUserId = null;
                await _sosAperturacionOperacionCuentaPersonConfigRepository.UpdateAsync(item);

                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }


        #endregion


        #region Configuraciones de captura

        [HttpPost]
        public async Task CreateOrUpdateCaptureConfig(SosCaptureConfigurationEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            // Reads the caller's user id here because scheduling below needs it after the save.
            var userId = AbpSession.ToUserIdentifier().UserId;

            // Resolves to the SosCaptureConfigurationEditInput overload by argument type, so only
            // the name is checked for capture configurations.
            await ValidateUniqueKey(tenantId, input);

            // A configuration is rejected unless at least one import entry has EntityKind
            // OtherEntities. An empty or null list fails this as well.
            if (input.ImportConfigurations.IsNullOrEmpty()
                || !input.ImportConfigurations.Any(x => x.EntityKind == SosCaptureEntityKind.OtherEntities))
            {
                throw new UserFriendlyException(L("SosCaptureConfiguration.Msg.NoOpEntity"));
            }

            SosCaptureConfiguration item;
            // The pattern match both tests Id for a value and binds it to id. Any value, including
            // 0, takes the update path.
            if (input.Id is { } id)
            {
                item = await _sosCaptureConfigurationRepository
                    .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);

                if (item is null)
                    throw new UserFriendlyException(L("SosOperacionCaptureConfig.Msg.NotFound"));

                item.Name = input.Name;
                item.Business = input.Business;
                item.SerializedImportConfigurations = input.ImportConfigurations.SerializeToJson();
                // An empty or null alert array is stored as null rather than as a JSON empty
                // array. The risk matrix is likewise null when the input has none, while the
                // schedule is always serialized.
                item.SerializedAlertConfigurations = input.AlertConfigurations is { Length: > 0 }
                    ? input.AlertConfigurations.SerializeToJson()
                    : null;
                item.SerializedRiskMatrixConfiguration = input.RiskMatrixConfiguration?.SerializeToJson();
                item.SerializedScheduleConfiguration = input.Schedule.SerializeToJson();

                item = await _sosCaptureConfigurationRepository.UpdateAsync(item);
            }
            else
            {
                item = new SosCaptureConfiguration
                {
                    TenantId = tenantId,
                    Name = input.Name,
                    Business = input.Business,
                    SerializedImportConfigurations = input.ImportConfigurations.SerializeToJson(),
                    SerializedAlertConfigurations = input.AlertConfigurations is { Length: > 0 }
                        ? input.AlertConfigurations.SerializeToJson()
                        : null,
                    SerializedRiskMatrixConfiguration = input.RiskMatrixConfiguration?.SerializeToJson(),
                    SerializedScheduleConfiguration = input.Schedule.SerializeToJson()
                };

                item = await _sosCaptureConfigurationRepository.InsertAsync(item);
            }

            // The save must come before ScheduleJob, so that the job is scheduled against a
            // persisted configuration, and on insert one that has its generated Id.
            await CurrentUnitOfWork.SaveChangesAsync();
            CaptureJobLauncher.ScheduleJob(tenantId, userId, item);
        }

        /// <summary>
        /// Capture-configuration counterpart of the uniqueness check. It only requires the name to
        /// be unique within the tenant. AnyAsync is used because only the existence of a clash
        /// matters.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, SosCaptureConfigurationEditInput input)
        {
            // Any non-null Id counts as an edit here, unlike the opening-operation check, which
            // also requires Id greater than 0.
            if (input.Id is { })
            {
                var duplicated = await _sosCaptureConfigurationRepository
                    .GetAll()
                    .AnyAsync(x => x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId);

                if (duplicated)
                    throw new UserFriendlyException(L("SosCaptureConfiguration.Msg.Duplicated"));
            }
            else
            {
                var duplicated = await _sosCaptureConfigurationRepository
                    .GetAll()
                    .AnyAsync(x => x.Name == input.Name && x.TenantId == tenantId);

                if (duplicated)
                    throw new UserFriendlyException(L("SosCaptureConfiguration.Msg.Duplicated"));
            }
        }


        [HttpPost]
        public async Task DeleteCaptureConfig(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var item = await _sosCaptureConfigurationRepository
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (item is null)
                throw new UserFriendlyException(L("SosCaptureConfiguration.Msg.NotFound"));

            // The job is unscheduled only after the delete is saved, so if the delete fails on a
            // constraint, the configuration keeps its schedule.
            try
            {
                // HardDeleteAsync removes the row outright instead of marking it deleted, so a
                // referencing row can raise a constraint error when the changes are saved.
                await _sosCaptureConfigurationRepository.HardDeleteAsync(item);
                await CurrentUnitOfWork.SaveChangesAsync();
                CaptureJobLauncher.UnscheduleJob(tenantId, item);
            }
            catch (DbUpdateException ex)
            {
                // Constraint violations become a user-facing message. Any other database error is
                // rethrown unchanged.
                if (ex.IsConstraintException())
                    throw new UserFriendlyException(L("SosCaptureConfiguration.Msg.DeleteConstrained"));

                throw;
            }
        }


        [HttpGet]
        public async Task<SosCaptureConfigurationEditDto> GetCaptureConfigForEdit(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            // The lookup is scoped to the tenant. Unlike the other capture endpoints there is no
            // not-found check, so a missing row is handed to the mapper as null.
            return ObjectMapper.Map<SosCaptureConfigurationEditDto>(await _sosCaptureConfigurationRepository
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId));
        }


        [HttpPost]
        public async Task<PagedResultDto<SosCaptureConfigurationDto>> GetCaptureConfigForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            // No soft-delete handling and no use of ShowDeletedItems here: the list covers every
            // capture configuration of the tenant that the repository's default filters return.
            var query = _sosCaptureConfigurationRepository
                .GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId)
                .WhereIf(input.Filter.IsPresent(), x => x.Name.Contains(input.Filter));

            var totalCount = await query.CountAsync();
            var result = ObjectMapper.Map<List<SosCaptureConfigurationDto>>(
                await query
                    .OrderBy(input.Sorting)
                    .PageBy(input)
                    .ToListAsync());

            return new PagedResultDto<SosCaptureConfigurationDto>(totalCount, result);
        }


        /// <summary>
        /// A lower-case letter or digit followed by an upper-case one: "ClientesDb" becomes
        /// "Clientes_Db" with "${begin}_${end}".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex PascalCaseToTitleCaseRegex =
            new System.Text.RegularExpressions.Regex("(?<begin>[a-z0-9])(?<end>[A-Z])");

        /// <summary>
        /// Builds the dialog data for launching the business process without a capture. It returns
        /// the configuration's Business value and one label per PersonAccount import entry.
        /// </summary>
        [HttpPost]
        public async Task<SosCaptureLaunchBusinessProcessOnlyDto> GetLaunchBusinessProcessWithoutCaptureDialogInfo(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var configuration = await _sosCaptureConfigurationRepository
                .GetAll()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (configuration is null)
                throw new UserFriendlyException(L("SosCaptureConfiguration.Msg.NotFound"));

            return new SosCaptureLaunchBusinessProcessOnlyDto
            {
                Business = configuration.Business,
                Databases = configuration.DeserializeImportConfigurations()
                    .Where(x => x.EntityKind == SosCaptureEntityKind.PersonAccount)
                    .Select(x => PascalCaseToTitleCaseRegex.Replace(x.DataSource.ToString(), "${begin}_${end}"))
                    .Select(x => x[(x.LastIndexOf('.') + 1)..])
                    .ToArray()
            };
        }


        [HttpPost]
        public async Task LaunchCaptureBackgroundJob(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            // Read without tracking, because the configuration is only handed to the launcher and
            // is not changed here.
            var item = await _sosCaptureConfigurationRepository
                .GetAll()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (item is null)
                throw new UserFriendlyException(L("SosCaptureConfiguration.Msg.NotFound"));

            // Requires a logged-in user: .Value on a null UserId throws. The final false is the
            // only difference from LaunchCaptureBackgroundJobWithoutCapture.
            _captureJobLauncher.LaunchCaptureBackgroundJob(tenantId, AbpSession.UserId!.Value, item, false);
        }


        [HttpPost]
        public async Task LaunchCaptureBackgroundJobWithoutCapture(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var item = await _sosCaptureConfigurationRepository
                .GetAll()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (item is null)
                throw new UserFriendlyException(L("SosCaptureConfiguration.Msg.NotFound"));

            // Same lookup and launch as LaunchCaptureBackgroundJob, except that true is passed as
            // the last argument.
            _captureJobLauncher.LaunchCaptureBackgroundJob(tenantId, AbpSession.UserId!.Value, item, true);
        }


        #endregion
    }
}

/*
 * Serves the tenant-scoped editing, listing, recovery and launching of alert configurations and
 * alert schedules, plus creation and update of the SosAperturacionOperacionCuentaPersonConfig
 * records. Each method resolves the current tenant first and adds TenantId to every lookup, so an
 * id from another tenant behaves like a missing row and raises the NotFound message. List, recover
 * and create/update paths switch off the soft-delete filter so deleted rows become reachable, and
 * the list queries then pick either deleted or live rows by an explicit IsDeleted comparison.
 * Schedule writes are saved before the job launcher is told to schedule or unschedule, and launch
 * methods only load a config and pass it to a launcher.
 */
using System.Collections.Concurrent;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.BackgroundJobs;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Transactions;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Organizations;
using Abp.Runtime.Session;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.Workflows;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosParametrizationApplicationService : SosApplicationServiceBase, ISosParametrizationApplicationService
    {
        [HttpGet]
        public async Task<SosAlertConfigurationEditDto> GetAlertConfigForEdit(EntityDto<long> input)
        {
            // Stays null when input.Id is 0, so a create form still gets the user and workflow
            // lists but no Item.
            SosAlertConfigurationEditInput dto = null;
            var tenantId = GetCurrentTenantOrCrash();

            // An Id of 0 means a new configuration; any other value must match an existing row of
            // this tenant.
            if (input.Id != 0)
            {
                // AsNoTracking is enough because the entity is only mapped to a DTO and never
                // saved here.
                var config = await _sosAlertConfigurationRepository.GetAll()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (config == null)
                {
                    throw new UserFriendlyException(L("SosAlertConfig.Msg.NotFound"));
                }
                dto = ObjectMapper.Map<SosAlertConfigurationEditInput>(config);
            }

            // Non-deleted users of the tenant, sorted by name then surname, feed the selection
            // lists of the edit form.
            var users = await _userRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name).ThenBy(x => x.Surname)
                .ToArrayAsync();

            // Only active (approved) workflow definitions are offered for selection.
            var workflows = await _workflowDefinitionRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.State == DefinitionState.Active)
                .OrderBy(x => x.Name)
                .ToArrayAsync();

            return new SosAlertConfigurationEditDto
            {
                Item = dto,
                Users = ObjectMapper.Map<UserListDto[]>(users),
                Workflows = ObjectMapper.Map<WorkflowDefinitionDto[]>(workflows)
            };
        }
        
        [HttpPost]
        public async Task<PagedResultDto<SosAlertConfigurationDto>> GetAlertConfigForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            // With the filter off, deleted rows are visible, and the IsDeleted == ShowDeletedItems
            // test returns exactly one set: true lists only deleted configs, false only live ones.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // Workflow and ApprovedByUser are loaded eagerly so the mapped list DTOs can read
                // them without further queries.
                var query = _sosAlertConfigurationRepository.GetAll()
                    .Include(p => p.Workflow)
                    .Include(p => p.ApprovedByUser)
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x => x.Name.Contains(input.Filter));

                // The count runs on the filtered query before paging, so with 42 matches and a
                // page size of 10 the result carries 42 as total and 10 items.
                var totalCount = await query.CountAsync();
                // The string OrderBy comes from System.Linq.Dynamic.Core and parses input.Sorting
                // as an expression, while PageBy applies the skip and take held in input.
                var items = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();
                
                return new PagedResultDto<SosAlertConfigurationDto>(
                    totalCount, ObjectMapper.Map<List<SosAlertConfigurationDto>>(items));
            }
        }

        [HttpPost]
        public async Task LaunchAuditoriaIncumplimiento(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var config = await _sosAlertConfigurationRepository.GetAll()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            
            if (config == null)
            {
                throw new UserFriendlyException(L("SosAlertConfig.Msg.NotFound"));
            }

            // A new SosAuditoriaIncumplimiento instance is passed as the second argument of the
            // deserialization.
            var auditoria = config.SerializedAuditoriaIncumplimiento.DeserializeFromJson<SosAuditoriaIncumplimiento>(new SosAuditoriaIncumplimiento());
            // When the deserialized settings are not active, the method returns quietly without
            // launching anything and without an error.
            if (auditoria.IsActive)
            {
                // The session user id is passed as it is, nullable, unlike
                // LaunchAlertGenerationBackgroundJob, which unwraps it.
                _auditoriaIncumplimientoJobLauncher.LaunchBackgroundJob(tenantId, AbpSession.UserId, config.Id);
            }
        }

        [HttpPost]
        public async Task RecoverAlertConfig(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            // The filter must be off or the deleted config would not be found at all.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var config = await _sosAlertConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (config == null)
                {
                    throw new UserFriendlyException(L("SosAlertConfig.Msg.NotFound"));
                }
                
                // Recovery clears the deletion markers and also disables the config and removes
                // its approval, so a restored alert config is neither enabled nor approved;
                // GetAlertScheduleForEdit offers only enabled configs, so it stays out of
                // schedules until enabled again.
                config.IsDeleted = false;
                config.IsEnabled = false;
                config.DeletionTime = null;
                config.DeleterUserId = null;
                config.ApprovedOnUtc = null;
                config.ApprovedByUserId = null;
            
                await _sosAlertConfigurationRepository.UpdateAsync(config);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
        
        [HttpPost]
        public async Task CreateOrUpdateAlertSchedule(SosAlertScheduleConfigurationEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            // The user id taken here is handed to ScheduleJob after the save.
            var userId = AbpSession.ToUserIdentifier().UserId;
            SosAlertScheduleConfiguration config;

            // With the filter off, the name check also counts deleted schedules, and the id lookup
            // can load and update a deleted schedule.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // Uniqueness is checked before the row is loaded, so a duplicate name stops the
                // call before anything is changed.
                await ValidateUniqueKey(tenantId, input);
                    
                if (input.Id.HasValue)
                {
                    config = await _sosAlertScheduleConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                    if (config == null)
                    {
                        throw new UserFriendlyException(L("SosAlertScheduleConfiguration.Msg.NotFound"));
                    }

                    config.Name = input.Name;
                    // Both nested settings are stored as JSON text on the entity.
                    config.SerializedAlertConfigurations = input.AlertConfigurations.SerializeToJson();
                    config.SerializedScheduleConfiguration = input.ScheduleConfiguration.SerializeToJson();
                    config = await _sosAlertScheduleConfigurationRepository.UpdateAsync(config);
                }
                else
                {
                    config = await _sosAlertScheduleConfigurationRepository.InsertAsync(
                        new SosAlertScheduleConfiguration
                        {
                            TenantId = tenantId,
                            Name = input.Name,
                            SerializedAlertConfigurations = input.AlertConfigurations.SerializeToJson(),
                            SerializedScheduleConfiguration = input.ScheduleConfiguration.SerializeToJson()
                        });
                }

                // The save comes before ScheduleJob, so the launcher receives a schedule that is
                // already persisted, including a newly inserted one.
                await CurrentUnitOfWork.SaveChangesAsync();
                AlertGenerationJobLauncher.ScheduleJob(tenantId, userId, config);
            }
        }

        /// <summary>
        /// Update and insert are told apart by input.Id &gt; 0; a null, zero or negative Id
        /// compares false and takes the insert branch. Example: updating Id 5 to the name "Daily"
        /// fails only if some other row (Id not 5) of the tenant is already named "Daily". The
        /// query runs under whatever filters the caller set, so from CreateOrUpdateAlertSchedule
        /// deleted rows count as well.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, SosAlertScheduleConfigurationEditInput input)
        {
            if (input.Id > 0) {
                if (await _sosAlertScheduleConfigurationRepository.GetAll()
                        .AnyAsync(x => x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("SosAlertScheduleConfiguration.Msg.Duplicated"));
                }
            }
            else
            {
                if (await _sosAlertScheduleConfigurationRepository.GetAll()
                        .AnyAsync(x => x.Name == input.Name && x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("SosAlertScheduleConfiguration.Msg.Duplicated"));
                }
            }
        }

        [HttpPost]
        public async Task DeleteAlertSchedule(EntityDto<long> input)
        {
            // The soft-delete filter is left as it is here, unlike the list and recover methods.
            var tenantId = GetCurrentTenantOrCrash();
            
            var config = await _sosAlertScheduleConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (config == null)
            {
                throw new UserFriendlyException(L("SosAlertScheduleConfiguration.Msg.NotFound"));
            }
            
            // RecoverAlertSchedule undoes the deletion by resetting IsDeleted, DeletionTime and
            // DeleterUserId.
            await _sosAlertScheduleConfigurationRepository.DeleteAsync(config);
            await CurrentUnitOfWork.SaveChangesAsync();
            
            // Unscheduling uses the entity still held in memory after the delete has been saved.
            AlertGenerationJobLauncher.UnscheduleJob(tenantId, config);
        }
        
        [HttpGet]
        public async Task<SosAlertScheduleConfigurationEditDto> GetAlertScheduleForEdit(EntityDto<long> input)
        {
            SosAlertScheduleConfigurationEditInput dto = null;
            var tenantId = GetCurrentTenantOrCrash();

            if (input.Id != 0)
            {
                var config = await _sosAlertScheduleConfigurationRepository.GetAll()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (config == null)
                {
                    throw new UserFriendlyException(L("SosAlertScheduleConfiguration.Msg.NotFound"));
                }

                dto = ObjectMapper.Map<SosAlertScheduleConfigurationEditInput>(config);
            }

            // Only enabled, non-deleted alert configs of the tenant are offered for attachment to
            // a schedule.
            var alerts = await _sosAlertConfigurationRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.IsEnabled && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToArrayAsync();

            return new SosAlertScheduleConfigurationEditDto
            {
                Item = dto,
                Alerts = ObjectMapper.Map<SosAlertConfigurationDto[]>(alerts)
            };
        }
        
        [HttpPost]
        public async Task<PagedResultDto<SosAlertScheduleConfigurationDto>> GetAlertScheduleForList(
            NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // Unlike the alert config list, no navigation properties are included, and the
                // same deleted-or-live choice and count-then-page order apply.
                var query = _sosAlertScheduleConfigurationRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x => x.Name.Contains(input.Filter));

                var totalCount = await query.CountAsync();
                var items = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();
                
                return new PagedResultDto<SosAlertScheduleConfigurationDto>(
                    totalCount, ObjectMapper.Map<List<SosAlertScheduleConfigurationDto>>(items));
            }
        }
        
        [HttpPost]
        public async Task LaunchAlertGenerationBackgroundJob(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            var config = await _sosAlertScheduleConfigurationRepository.GetAll()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (config == null)
            {
                throw new UserFriendlyException(L("SosAlertScheduleConfiguration.Msg.NotFound"));
            }
            // The ! only silences the nullable warning; .Value still throws
            // InvalidOperationException when the session has no user id.
            _alertGenerationJobLauncher.LaunchBackgroundJob(tenantId, AbpSession.UserId!.Value, config);
        }

        [HttpPost]
        public async Task RecoverAlertSchedule(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var config = await _sosAlertScheduleConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (config == null)
                {
                    throw new UserFriendlyException(L("SosAlertScheduleConfiguration.Msg.NotFound"));
                }
                
                // Only the deletion markers are reset and nothing is scheduled here; ScheduleJob
                // is called from CreateOrUpdateAlertSchedule.
                config.IsDeleted = false;
                config.DeletionTime = null;
                config.DeleterUserId = null;
                
                await _sosAlertScheduleConfigurationRepository.UpdateAsync(config);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
        
        [HttpPost]
        public async Task<SosAperturacionOperacionCuentaPersonConfigDto> CreateOrUpdateAperturacionOperacionCuentaPerson(SosAperturacionOperacionCuentaPersonConfigEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            SosAperturacionOperacionCuentaPersonConfig aocp;
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // The uniqueness check runs first, with the soft-delete filter already off.
                await ValidateUniqueKey(tenantId, input);

                // A null, zero or negative Id takes the insert branch; a positive Id must match a
                // row of this tenant.
                if (input.Id is > 0)
                {
                    aocp = await _sosAperturacionOperacionCuentaPersonConfigRepository.FirstOrDefaultAsync(x=>x.Id==input.Id && x.TenantId == tenantId);
                    if (aocp == null)
                    {
                        throw new UserFriendlyException(L("SosAperturacionOperacionCuentaPersonConfig.Msg.NotFound"));
                    }
                    
                    aocp.Name = input.Name;
                    // int.MinValue is stored as a null EmpresaId; any other value, e.g. 7, is
                    // stored unchanged.
                    aocp.EmpresaId = input.EmpresaId == int.MinValue ? null : input.EmpresaId;
                    // A null or empty array writes null, so an update clears a filter saved
                    // earlier; a non-empty array is written as JSON array text.
                    aocp.SerializedTipoRelacionFilter = input.TipoRelacionFilter is {Length: > 0}
                        ? JsonSerializer.Serialize(input.TipoRelacionFilter)
                        : null;
                    aocp.SerializedTipoFirmanteFilter = input.TipoFirmanteFilter is {Length: > 0}
                        ? JsonSerializer.Serialize(input.TipoFirmanteFilter)
                        : null;
                    
                    aocp = await _sosAperturacionOperacionCuentaPersonConfigRepository.UpdateAsync(aocp);
                }
                else
                {
                    // On insert the filter columns are set only for non-empty arrays and otherwise
                    // keep the entity's initial values.
                    aocp = new SosAperturacionOperacionCuentaPersonConfig {
                        TenantId = tenantId,
                        Name = input.Name,
                        EmpresaId = input.EmpresaId == int.MinValue ? null : input.EmpresaId
                    };
                    if (input.TipoRelacionFilter is {Length: > 0})
                    {
                        aocp.SerializedTipoRelacionFilter = JsonSerializer.Serialize(input.TipoRelacionFilter);
                    }
                    if (input.TipoFirmanteFilter is {Length: > 0})
                    {
                        aocp.SerializedTipoFirmanteFilter = JsonSerializer.Serialize(input.TipoFirmanteFilter);
                    }
                    aocp = await _sosAperturacionOperacionCuentaPersonConfigRepository.InsertAsync(aocp);
                }

                // Saving before mapping lets the returned DTO reflect the persisted entity,
                // including the key of a new row.
                await CurrentUnitOfWork.SaveChangesAsync();
                return ObjectMapper.Map<SosAperturacionOperacionCuentaPersonConfigDto>(aocp);
            }
        }
    }
}

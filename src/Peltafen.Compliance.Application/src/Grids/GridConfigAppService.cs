/*
 * Lets the current user create, read, update, delete, share, duplicate, list and export saved grid
 * settings. Each operation builds a user identifier from the session and passes it, with the
 * mapped input, to the grid config manager; results are mapped back to DTOs through ObjectMapper.
 * Listing instead queries the repository directly with tenant, ownership, text, sort and page
 * rules. Export reuses the listing, and the listing may create a default setting on first load and
 * then call itself once more.
 */
using Peltafen.Compliance.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Application.Services.Dto;
using Abp.Linq.Extensions;
using Abp.Runtime.Session;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Grids;
using Peltafen.Compliance.Grids.Exporting;
using Peltafen.Compliance.Grids.Dto;
using Abp.Authorization;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Grids
{
    /// <summary>
    /// Without a permission name, the attribute only requires a signed-in user for every method of
    /// the service.
    /// </summary>
    [AbpAuthorize]
    public class GridConfigAppService : ComplianceAppServiceBase, IGridConfigAppService
    {
        /// <summary>
        /// Used only by the listing query; every change goes through the manager.
        /// </summary>
        private readonly IRepository<GridConfig, long> _gridConfigRepository;
        private readonly IGridConfigManager _gridConfigManager;
        private readonly IGridConfigListExcelExporter _gridExporter;

        public GridConfigAppService(IRepository<GridConfig, long> gridRepository, IGridConfigListExcelExporter gridExporter, IGridConfigManager gridConfigManager)
        {
            _gridConfigManager = gridConfigManager;
            _gridConfigRepository = gridRepository;
            _gridExporter = gridExporter;

        }

        public async Task<GridConfigDto> Create(GridConfigCreateDto input)
        {
            var grid = ObjectMapper.Map<GridConfig>(input);
            // Combines the session's tenant and user ids so the manager can act on behalf of this
            // caller.
            var userIdentifier = AbpSession.ToUserIdentifier();

            return ObjectMapper.Map<GridConfigDto>(await _gridConfigManager.Create(userIdentifier, grid));

        }

        public async Task Delete(long id)
        {
            var userIdentifier = AbpSession.ToUserIdentifier();
            await _gridConfigManager.Delete(userIdentifier, id);
        }
        public async Task Share(long id, bool share)
        {
            var userIdentifier = AbpSession.ToUserIdentifier();
            await _gridConfigManager.Share(userIdentifier, id, share);
        }
        public async Task<GridConfigDto> Update(GridConfigUpdateDto input)
        {
            // Updates map to a separate GridConfigUpdate type rather than to the entity that
            // Create uses.
            var gridConfig = ObjectMapper.Map<GridConfigUpdate>(input);
            var userIdentifier = AbpSession.ToUserIdentifier();
            return ObjectMapper.Map<GridConfigDto>(await _gridConfigManager.Update(userIdentifier, gridConfig));
        }

        [HttpGet]
        public GridConfigDto Read(long id)
        {
            var userIdentifier = AbpSession.ToUserIdentifier();
            // The manager's Read is called without await, so this endpoint stays synchronous.
            var GridConfig = _gridConfigManager.Read(userIdentifier, id);
            return ObjectMapper.Map<GridConfigDto>(GridConfig);
        }

        public async Task<GridConfigDto> Duplicate(long id)
        {
            var userIdentifier = AbpSession.ToUserIdentifier();

            return ObjectMapper.Map<GridConfigDto>(await _gridConfigManager.Duplicate(userIdentifier, id));
        }
        public async Task<FileDto> GetUserConfigsToExcel(GridConfigListFilterDto input)
        {
            // The export uses the same input as the listing, so only the requested page is
            // exported, and a first-load request can also create the default setting.
            var enigmaList = await GetUserConfigs(input);

            return _gridExporter.ExportToFile(enigmaList.Items.ToList());
        }
        public async Task<PagedResultDto<GridConfigListDto>> GetUserConfigs(GridConfigListFilterDto input)
        {


            var query = _gridConfigRepository.GetAll().Include(x => x.CreatedBy);
            var userIdentifier = AbpSession.ToUserIdentifier();
            // A null filter becomes an empty string, and Contains("") matches every row, so no
            // filter text means no name restriction.
            var filter = input.FilterText ?? "";
            // Rows are limited to the caller's tenant, and to settings the caller created or that
            // are shared. The filter text is matched against the creator's name, the creator's
            // surname and the setting name. The total counts these rows; sorting is a dynamic LINQ
            // string, then PageBy applies the input's skip and take.
            var filteredQuery = query
                .Where(x => x.CreatedBy.TenantId == userIdentifier.TenantId && (x.CreatedById == userIdentifier.UserId || x.Shared == true) 
                        && (x.CreatedBy.Name.Contains(filter) || x.CreatedBy.Surname.Contains(filter) || x.GridConfigName.Contains(filter)) );
            // The count is taken before paging, so it covers all matching rows, not just the
            // returned page.
            var totalCount = await filteredQuery.CountAsync();
            var userGridConfigs = await filteredQuery
                .OrderBy(input.Sorting)
                .PageBy(input).ToListAsync();
            // A default setting is created only on first load, and only when none of the listed
            // settings, on any page, is the user's own.
            if (input.firstLoad && !await filteredQuery.AnyAsync(t => t.CreatedById == userIdentifier.UserId))
            {
                GridConfigCreateDto gridConfigCreateDto = new GridConfigCreateDto();
                gridConfigCreateDto.GridID = input.GridID;
                // The default setting is private to its creator.
                gridConfigCreateDto.Shared = false;
                // The name comes from localization, so it depends on the caller's language.
                gridConfigCreateDto.GridConfigName = L("GC.ConfigNombrePredef");
                // crear la configuración básica del usuario
                await Create(gridConfigCreateDto);
                // volvemos a cargar sus configuraciones
                input.firstLoad = false;
                // Because firstLoad is now false, this second call cannot create another setting,
                // and it returns a listing that includes the new default.
                return await GetUserConfigs(input);
            }
            return new PagedResultDto<GridConfigListDto>(
            totalCount,
            ObjectMapper.Map<List<GridConfigListDto>>(userGridConfigs)
            );
        }
    }
}

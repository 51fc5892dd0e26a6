/*
 * Keeps users' saved grid settings: creating, changing, deleting, sharing, reading and copying
 * them, and reading their saved columns. Every read goes through ReadVisible, which finds a
 * setting only within the user's tenant and only if the user created it or it is shared. Every
 * change goes through GetOwned, which requires the user to be the creator. Both load CreatedBy
 * with the setting and throw the same localized not-found error when their check fails. Create and
 * Duplicate read the new row back through ReadVisible, so their result has CreatedBy filled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.UI;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.Grids
{
    /// <summary>
    /// Grid settings are owned by their creator (CreatedById); a shared setting is visible to the
    /// users of the creator's tenant. The results carry CreatedBy, which the DTOs show.
    /// </summary>
    public class GridConfigManager : DomainService, IGridConfigManager
    {
        private readonly IRepository<GridConfig, long> _gridConfigRepository;

        public GridConfigManager(IRepository<GridConfig, long> gridConfigRepository)
        {
            _gridConfigRepository = gridConfigRepository;
            // Lets L() resolve "GridConfig.NotFound" in the application's localization source.
            LocalizationSourceName = ComplianceConsts.LocalizationSourceName;
        }

        public async Task<GridConfig> Create(UserIdentifier user, GridConfig gridConfig)
        {
            // The caller's Id and CreatedBy are cleared, so the row gets a new id and only
            // CreatedById links it to its creator.
            gridConfig.Id = 0;
            gridConfig.CreatedById = user.UserId;
            gridConfig.CreatedBy = null;

            var id = await _gridConfigRepository.InsertAndGetIdAsync(gridConfig);
            return ReadVisible(user, id);
        }

        public async Task<GridConfig> Update(UserIdentifier user, GridConfigUpdate gridConfig)
        {
            var entity = GetOwned(user, gridConfig.Id);

            // Null fields keep their stored values, but Shared is always taken as sent, so an
            // update that carries only a new name also sets Shared to false.
            entity.GridID = gridConfig.GridID ?? entity.GridID;
            entity.GridConfigName = gridConfig.GridConfigName ?? entity.GridConfigName;
            entity.Shared = gridConfig.Shared;
            entity.ColumnsState = gridConfig.ColumnsState ?? entity.ColumnsState;

            await _gridConfigRepository.UpdateAsync(entity);
            return entity;
        }

        public async Task Delete(UserIdentifier user, long id)
        {
            var entity = GetOwned(user, id);
            await _gridConfigRepository.DeleteAsync(entity);
        }

        public async Task Share(UserIdentifier user, long id, bool share)
        {
            var entity = GetOwned(user, id);
            entity.Shared = share;
            await _gridConfigRepository.UpdateAsync(entity);
        }

        public GridConfig Read(UserIdentifier user, long id)
        {
            return ReadVisible(user, id);
        }

        /// <summary>
        /// Copies a setting the user can see into a new one of his own, not shared.
        /// </summary>
        public async Task<GridConfig> Duplicate(UserIdentifier user, long id)
        {
            var source = ReadVisible(user, id);

            var copy = new GridConfig
            {
                GridID = source.GridID,
                GridConfigName = source.GridConfigName,
                Shared = false,
                ColumnsState = source.ColumnsState,
                CreatedById = user.UserId
            };

            var newId = await _gridConfigRepository.InsertAndGetIdAsync(copy);
            return ReadVisible(user, newId);
        }

        public List<GridConfigColumnDto> GetColumns(UserIdentifier user, long id)
        {
            var columnsState = ReadVisible(user, id).ColumnsState;

            // Empty or whitespace state gives an empty list. Otherwise the JSON is read with the
            // default, case-sensitive names, so its keys must match colId, hide, sort, sortIndex
            // and the other properties exactly.
            return string.IsNullOrWhiteSpace(columnsState)
                ? new List<GridConfigColumnDto>()
                : JsonSerializer.Deserialize<List<GridConfigColumnDto>>(columnsState);
        }

        private GridConfig ReadVisible(UserIdentifier user, long id)
        {
            // Example: user 5 of tenant 2 asking for setting 9, made by user 7 of tenant 2, gets
            // it only if it is shared; a user of tenant 3 never finds it.
            var entity = _gridConfigRepository.GetAll().Include(x => x.CreatedBy)
                .FirstOrDefault(x => x.Id == id && x.CreatedBy.TenantId == user.TenantId && (x.CreatedById == user.UserId || x.Shared));

            if (entity == null)
            {
                throw new UserFriendlyException(L("GridConfig.NotFound"));
            }

            return entity;
        }

        private GridConfig GetOwned(UserIdentifier user, long id)
        {
            // Looks the setting up by id alone, then requires the caller to be its creator.
            var entity = _gridConfigRepository.GetAll().Include(x => x.CreatedBy).FirstOrDefault(x => x.Id == id);

            if (entity == null || entity.CreatedById != user.UserId)
            {
                throw new UserFriendlyException(L("GridConfig.NotFound"));
            }

            return entity;
        }
    }
}

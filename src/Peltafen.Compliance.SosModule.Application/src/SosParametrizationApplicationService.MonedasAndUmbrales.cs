/*
 * Handles create, edit, list, delete and recover for two tenant-scoped parameter tables, SosMoneda
 * and SosUmbral, as part of SosParametrizationApplicationService. Each public method first gets
 * the tenant through GetCurrentTenantOrCrash and adds a TenantId condition to every lookup, so a
 * record owned by another tenant is reported as not found. CreateOrUpdate runs the matching
 * ValidateUniqueKey overload before writing. Rows removed by the Delete methods are brought back
 * by the Recover methods, which reset IsDeleted. The list endpoints return either live rows or
 * deleted rows, as the request flag selects.
 */
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.Application.Services.Dto;
using Abp. ObjectMapping;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Parameterization.Dto.Geo;
using Peltafen.Compliance.Parameterization.Geo;
using Peltafen.Compliance.SosModule.Parametrization;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.SosModule {

    public partial class SosParametrizationApplicationService : SosApplicationServiceBase, ISosParametrizationApplicationService {
        #region Moneda
        [HttpPost]
        public async Task<SosMonedaDto> CreateOrUpdateMoneda(SosMonedaEditInput input) {
            int tenantId = GetCurrentTenantOrCrash();

            SosMoneda entity;
            // With the SoftDelete filter off, both the uniqueness check and the lookup by Id also
            // see deleted rows. A name held by a deleted record therefore still counts as taken,
            // and a deleted record can be edited here.
            using (CurrentUnitOfWork.DisableFilter("SoftDelete")) {
                // Validation runs before any insert or update, so a duplicate name throws before
                // anything has changed.
                await ValidateUniqueKey(tenantId, input);

                if(input.Id.HasValue) {
                    entity = await _sosMonedaRepository.FirstOrDefaultAsync(x=> x.Id == input.Id && x.TenantId == tenantId);

                    if(entity == null) {
                        throw new UserFriendlyException(L("SosMoneda.Msg.NotFound"));
                    }

                    entity.Name = input.Name;
                    entity.Symbol = input.Symbol;
                    entity.CountryId = input.CountryId;

                    entity = await _sosMonedaRepository.UpdateAsync(entity);
                } else {
                    entity = await _sosMonedaRepository.InsertAsync(new SosMoneda() {
                        TenantId = tenantId,
                        Name = input.Name,
                        Symbol = input.Symbol,
                        CountryId = input.CountryId
                    });
                }

                // Saving before mapping lets the returned DTO carry the key that the database
                // assigns to a newly inserted row.
                await CurrentUnitOfWork.SaveChangesAsync();

                return ObjectMapper.Map<SosMonedaDto>(entity);
            }
        }

        /// <summary>
        /// Names must be unique per tenant. On update, the record being edited is excluded from the
        /// search. On create, any row with the same name and tenant is a clash.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, SosMonedaEditInput input) {
            SosMoneda entity;

            if(input.Id.HasValue) {
                // Because the record's own Id is left out, an update that keeps its current name
                // passes. For example, renaming record 7 to a name already used by record 3 of the
                // same tenant throws Duplicated, even when record 3 is soft-deleted.
                entity = await _sosMonedaRepository.FirstOrDefaultAsync(x=> x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId);
                if(entity != null) {
                    throw new UserFriendlyException(L("SosMoneda.Msg.Duplicated"));
                }
            }  else {
                entity = await _sosMonedaRepository.FirstOrDefaultAsync(x=> x.Name == input.Name && x.TenantId == tenantId);
                if(entity != null) {
                    throw new UserFriendlyException(L("SosMoneda.Msg.Duplicated"));
                }
            }
        }

        [HttpPost]
        public async Task DeleteMoneda(EntityDto<long> input) {
            int tenantId = GetCurrentTenantOrCrash();

            // The soft-delete filter is active here, so a record that is already deleted is
            // reported as not found.
            var entity = await _sosMonedaRepository.FirstOrDefaultAsync(x=> x.Id == input.Id && x.TenantId == tenantId);
            if(entity == null) {
                throw new UserFriendlyException(L("SosMoneda.Msg.NotFound"));
            }

            await _sosMonedaRepository.DeleteAsync(entity);

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        [HttpGet]
        public async Task<SosMonedaEditDto> GetMonedaForEdit(EntityDto<long> input) {
            SosMoneda moneda = null;
            int tenantId = GetCurrentTenantOrCrash();

            // An Id of 0 asks for a blank form. In that case Moneda stays null in the result and
            // only the country list is filled.
            if(input.Id != 0) {
                moneda = await _sosMonedaRepository.GetAll()
                    .AsNoTracking()
                    .Include(x => x.Country)
                    .FirstOrDefaultAsync(x=> x.Id == input.Id && x.TenantId == tenantId);

                if(moneda == null) {
                    throw new UserFriendlyException(L("SosMoneda.Msg.NotFound"));
                }
            }

            // The countries, ordered by name, are loaded in both the new and the edit case, so the
            // form can always offer the full list.
            var countries = await _countryRepository.GetAll()
                .AsNoTracking()
                .OrderBy(x=> x.Name)
                .ToArrayAsync();

            return new SosMonedaEditDto() {
                Moneda = moneda == null ? null : ObjectMapper.Map<SosMonedaDto>(moneda),
                Countries = ObjectMapper.Map<CountryDto[]>(countries),
            };
        }

        [HttpPost]
        public async Task<PagedResultDto<SosMonedaDto>> GetMonedasForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input) {
            int tenantId = GetCurrentTenantOrCrash();

            // The filter must be off for the ShowDeletedItems condition below to return any
            // deleted rows.
            using (CurrentUnitOfWork.DisableFilter("SoftDelete")) {
                var query = _sosMonedaRepository.GetAll()
                    .AsNoTracking()
                    .Include(x => x.Country)
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(
                        input.Filter.IsPresent(),
                        x => x.Name.Contains(input.Filter) || x.Symbol.Contains(input.Filter) || x.Country.Name.Contains(input.Filter)
                    );

                // The count is taken before paging, so it reports every match. For example, with
                // 25 matches and a page of 10 skipping 20, the list holds 5 rows and totalCount is
                // 25.
                var totalCount = await query.CountAsync();
                // input.Sorting is a string that System.Linq.Dynamic.Core parses into an ordering
                // expression. PageBy then applies the skip and take from the input.
                var list = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();

                return new PagedResultDto<SosMonedaDto>(totalCount, ObjectMapper.Map<List<SosMonedaDto>>(list));
            }
        }

        [HttpPost]
        public async Task RecoverMoneda(EntityDto<long> input) {
            int tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.DisableFilter("SoftDelete")) {
                // The filter is off because the record to recover is normally one already marked
                // as deleted.
                var entity = await _sosMonedaRepository.FirstOrDefaultAsync(x=> x.Id == input.Id && x.TenantId == tenantId);
                if(entity == null) {
                    throw new UserFriendlyException(L("SosMoneda.Msg.NotFound"));
                }

                // Only the IsDeleted flag is reset before the update is saved.
                entity.IsDeleted = false;
                await _sosMonedaRepository.UpdateAsync(entity);

                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
        #endregion

        #region Umbral
        [HttpPost]
        public async Task<SosUmbralDto> CreateOrUpdateUmbral(SosUmbralEditInput input) {
            int tenantId = GetCurrentTenantOrCrash();

            SosUmbral entity;
            // As with SosMoneda, deleted thresholds take part in the name check and can be
            // updated.
            using (CurrentUnitOfWork.DisableFilter("SoftDelete")) {
                await ValidateUniqueKey(tenantId, input);

                // The update path is taken only for an Id above zero. A null Id compares as false,
                // so it falls through to the insert.
                if(input.Id > 0) {
                    entity = await _sosUmbralRepository.FirstOrDefaultAsync(x=> x.Id == input.Id && x.TenantId == tenantId);

                    if(entity == null) {
                        throw new UserFriendlyException(L("SosUmbral.Msg.NotFound"));
                    }

                    entity.Name = input.Name;
                    entity.Value = input.Value;

                    entity = await _sosUmbralRepository.UpdateAsync(entity);
                } else {
                    // Only Name and Value come from the input. TenantId is always taken from the
                    // current tenant.
                    entity = await _sosUmbralRepository.InsertAsync(new SosUmbral() {
                        TenantId = tenantId,
                        Name = input.Name,
                        Value = input.Value
                    });
                }

                await CurrentUnitOfWork.SaveChangesAsync();

                return ObjectMapper.Map<SosUmbralDto>(entity);
            }
        }

        /// <summary>
        /// Applies the same per-tenant name rule as the SosMoneda overload. A non-null Id excludes
        /// that record from the search, and a null Id checks against every row of the tenant.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, SosUmbralEditInput input) {
            SosUmbral entity;

            if(input.Id.HasValue) {
                entity = await _sosUmbralRepository.FirstOrDefaultAsync(x=> x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId);
                if(entity != null) {
                    throw new UserFriendlyException(L("SosUmbral.Msg.Duplicated"));
                }
            } else {
                entity = await _sosUmbralRepository.FirstOrDefaultAsync(x=> x.Name == input.Name && x.TenantId == tenantId);
                if(entity != null) {
                    throw new UserFriendlyException(L("SosUmbral.Msg.Duplicated"));
                }
            }
        }

        [HttpPost]
        public async Task DeleteUmbral(EntityDto<long> input) {
            int tenantId = GetCurrentTenantOrCrash();

            var entity = await _sosUmbralRepository.FirstOrDefaultAsync(x=> x.Id == input.Id && x.TenantId == tenantId);
            if(entity == null) {
                throw new UserFriendlyException(L("SosUmbral.Msg.NotFound"));
            }

            // The soft-delete filter is on at this point, so only a live threshold reaches this
            // delete.
            await _sosUmbralRepository.DeleteAsync(entity);

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        [HttpGet]
        public async Task<SosUmbralEditInput> GetUmbralForEdit(EntityDto<long> input) {
            int tenantId = GetCurrentTenantOrCrash();

            // There is no branch for Id 0 here. A missing or soft-deleted threshold, or any Id
            // with no match, throws NotFound.
            var umbral = await _sosUmbralRepository.GetAll()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x=> x.Id == input.Id && x.TenantId == tenantId);

            if(umbral == null) {
                throw new UserFriendlyException(L("SosUmbral.Msg.NotFound"));
            }

            // The entity is mapped straight into the edit input type, so the form receives the
            // same shape it sends back to CreateOrUpdateUmbral.
            return ObjectMapper.Map<SosUmbralEditInput>(umbral);
        }

        [HttpPost]
        public async Task<PagedResultDto<SosUmbralDto>> GetUmbralesForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input) {
            int tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.DisableFilter("SoftDelete")) {
                // Rows match when their deletion state equals ShowDeletedItems, so live and
                // deleted thresholds are never mixed. The text filter searches the name only.
                var query = _sosUmbralRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(
                        input.Filter.IsPresent(),
                        x => x.Name.Contains(input.Filter)
                    );

                var totalCount = await query.CountAsync();
                var list = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();

                return new PagedResultDto<SosUmbralDto>(totalCount, ObjectMapper.Map<List<SosUmbralDto>>(list));
            }
        }

        [HttpPost]
        public async Task RecoverUmbral(EntityDto<long> input) {
            int tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.DisableFilter("SoftDelete")) {
                var entity = await _sosUmbralRepository.FirstOrDefaultAsync(x=> x.Id == input.Id && x.TenantId == tenantId);
                if(entity == null) {
                    throw new UserFriendlyException(L("SosUmbral.Msg.NotFound"));
                }

                // Clearing DeletionTime and DeleterUserId along with the flag leaves the row with
                // no deletion audit data.
                entity.IsDeleted = false;
                entity.DeletionTime = null;
                entity.DeleterUserId = null;

                await _sosUmbralRepository.UpdateAsync(entity);

                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
        #endregion
    }
}

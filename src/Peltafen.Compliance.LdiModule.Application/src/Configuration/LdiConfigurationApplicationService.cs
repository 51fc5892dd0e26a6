/*
 * Manages a tenant's client sources (HostSource rows) and its search configurations, each public
 * method first resolving the current tenant id and filtering tenant-owned rows by it, so rows of
 * another tenant behave as not found. Write methods go through the repositories and end with an
 * explicit SaveChangesAsync on the current unit of work; in the delete methods this is what lets a
 * constraint error be caught and reported with a readable message. Search configurations carry a
 * per-tenant default flag that creating, deleting and setting a default each maintain. Each
 * configuration also stores its source list and bulletins settings as JSON text, which
 * GetSearchConfigurationEditSettings decodes and re-checks against the sources currently enabled
 * and licensed for the tenant.
 */
using Abp.Domain.Repositories;
using Abp.Application.Features;
using Abp.Collections.Extensions;
using Abp.Runtime.Caching;
using Abp.UI;
using Abp.Extensions;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Extensions;
using Abp.Application.Services.Dto;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using Microsoft.AspNetCore.Mvc;
using System.Linq.Expressions;
using System.Text.Json;
using Abp.MultiTenancy;
using Abp.Authorization;
using Abp.Linq.Extensions;
using Abp.ObjectMapping;
using System;

namespace Peltafen.Compliance.LdiModule.Configuration
{

    /// <summary>
    /// Only the tenant side may call this service. The class-level rule admits a caller holding
    /// either of the two permissions, while methods that change data repeat the attribute with
    /// RequireAllPermissions set and so need both; the read methods rely on the class rule alone.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Ldi.Tenant.Ui"
                , "Ldi.Tenant.Ui.Config"
    )]
    public class LdiConfigurationApplicationService : LdiApplicationServiceBase, ILdiConfigurationApplicationService
    {

        /// <summary>
        /// Used in two ways in GetSearchConfigurationEditSettings: per source, to test each
        /// source's RequiredFeature, and for the fixed list of premium feature flags returned to
        /// the caller.
        /// </summary>
        private readonly IFeatureChecker _featureChecker;
        /// <summary>
        /// Holds search configurations keyed by long ids; every query on it here also filters by
        /// TenantId, except where the row was already loaded that way.
        /// </summary>
        private readonly IRepository<SearchConfiguration, long> _searchConfigurationRepo;
        /// <summary>
        /// Bulletin countries are read only by their IsEnabled flag, with no tenant filter, and
        /// only when the tenant has the bulletins feature.
        /// </summary>
        private readonly IRepository<HostBulletinsCountry> _hostBulletinsCountryRepo;

        public LdiConfigurationApplicationService(IFeatureChecker featureChecker
                    , IRepository<SearchConfiguration, long> searchConfigurationRepo
                    , IRepository<HostBulletinsCountry> hostBulletinsCountryRepo
        )
        {
            _featureChecker = featureChecker;
            _searchConfigurationRepo = searchConfigurationRepo;
            _hostBulletinsCountryRepo = hostBulletinsCountryRepo;
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Tenant.Ui", "Ldi.Tenant.Ui.Config", RequireAllPermissions = true)]
        public async Task<ClientSourceEditInput> CreateOrUpdateClientSource(ClientSourceEditInput input)
        {
            // The uniqueness check runs before the source is looked up, so an input that both
            // clashes with another source and carries an unknown id reports Duplicated rather than
            // NotFound.
            var tenantId = GetCurrentTenantIdOrCrash();
            await ValidateUniqueKeyAsync(tenantId, input);
            HostSource source;

            if (input.Id.HasValue)
            {
                // Filtering by tenant as well as id makes another tenant's source look not found
                // rather than editable.
                source = await HostSourceRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

                if (source == null)
                {
                    throw new UserFriendlyException(L("ClientSource.Val.NotFound"));
                }

                // Only these four fields change on update; TenantId and KindId keep their stored
                // values, so an edited source never changes owner or kind.
                source.Name = input.Name;
                source.Caption = input.Caption;
                source.IsEnabled = input.IsEnabled;
                source.Description = input.Description;

                source = await HostSourceRepository.UpdateAsync(source);
            }
            else
            {
                // New client sources always get the kind coded "OWN", whatever the input says.
                var ownSource = await HostSourceKindRepository.FirstOrDefaultAsync(x => x.Code == "OWN");
                if (ownSource == null)
                {
                    // When no kind has code OWN the create stops here, before any row is inserted.
                    throw new UserFriendlyException("Missing ClientOwnSourceType!");
                }

                source = await HostSourceRepository.InsertAsync(new HostSource
                {
                    TenantId = tenantId,
                    KindId = ownSource.Id,
                    Name = input.Name,
                    Caption = input.Caption,
                    IsEnabled = input.IsEnabled,
                    Description = input.Description
                });
            }

            // Saving before mapping means a newly inserted source, for a store-generated key,
            // already has its Id in the returned DTO, so the caller can edit it further.
            await CurrentUnitOfWork.SaveChangesAsync();

            return ObjectMapper.Map<ClientSourceEditInput>(source);
        }

        /// <summary>
        /// A source clashes when either its Name or its Caption matches another source of the same
        /// tenant; on update the source itself is excluded by id.
        /// </summary>
        private async Task ValidateUniqueKeyAsync(int tenantId, ClientSourceEditInput input)
        {
            // Example: for input Name "Alpha" and Caption "Beta", an existing source of the same
            // tenant named "Gamma" with caption "Beta" already counts as a clash, because either
            // field matching is enough.
            if(input.Id != null)
            {
               var existingItem = await HostSourceRepository.FirstOrDefaultAsync(x => x.Id != input.Id &&
                                                                                 x.TenantId == tenantId && (x.Name == input.Name
                                                                                                         || x.Caption == input.Caption));
               if(existingItem != null)
               {
                   throw new UserFriendlyException(L("ClientSource.Val.Duplicated"));
               }
            } else 
            {
               // On create there is no row of its own to exclude, so any source of the tenant with
               // the same name or caption fails the check.
               var existingItem = await HostSourceRepository.FirstOrDefaultAsync(x => x.TenantId == tenantId && (x.Name == input.Name
                                                                                                              || x.Caption == input.Caption));
               if(existingItem != null)
               {
                   throw new UserFriendlyException(L("ClientSource.Val.Duplicated"));
               }
            
            }
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Tenant.Ui", "Ldi.Tenant.Ui.Config", RequireAllPermissions = true)]
        public async Task<SearchConfigurationDto> CreateOrUpdateSearchConfiguration(SearchConfigurationEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // Validation runs before any query, so a blank name or an out-of-range factor fails
            // without touching the database.
            ValidateEditInput(input);

            SearchConfiguration searchConfiguration;
            if (input.Id.HasValue)
            {
                // The ownership check comes before mapping because the mapped entity is built from
                // input alone; without it an id from another tenant could be overwritten.
                var ownsSearchConfiguration = await _searchConfigurationRepo.GetAll()
                                                                            .AnyAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (!ownsSearchConfiguration)
                {
                    throw new UserFriendlyException(L("Ldi.SearchConfiguration.NotFound"));
                }

                // Excluding the row's own id lets a configuration be saved again under its current
                // name; only another configuration of the same tenant with that name is a clash.
                var existingSearchConfiguration = await _searchConfigurationRepo.FirstOrDefaultAsync(x => x.Name == input.Name
                                                                                                    && x.TenantId == tenantId
                                                                                                    && x.Id != input.Id);
                if (existingSearchConfiguration != null)
                {
                    throw new UserFriendlyException(L("Ldi.SearchConfiguration.Duplicated"));
                }

                // The entity is rebuilt from the input rather than loaded, so every mapped field
                // except IsDefault takes the caller's value on update; IsDefault keeps its stored value.
                searchConfiguration = ObjectMapper.Map<SearchConfiguration>(input);
                // TenantId is set after mapping, so ownership of the stored row comes from the
                // current tenant and never from anything the input carries.
                searchConfiguration.TenantId = tenantId;
                searchConfiguration.IsDefault = await _searchConfigurationRepo.GetAll()
                                                                              .Where(x => x.Id == input.Id && x.TenantId == tenantId)
                                                                              .Select(x => x.IsDefault)
                                                                              .FirstAsync();

                // An empty or missing source list is stored as null, not as an empty JSON array;
                // readers treat null, blank and broken JSON all as "no sources".
                searchConfiguration.SerializedSources = (input.Sources != null && input.Sources.Length > 0
                                                            ? JsonSerializer.Serialize(input.Sources)
                                                            : null);
                searchConfiguration.BulletinsSearchConfig = (input.BulletinsSearchConfig != null
                        ? JsonSerializer.Serialize(input.BulletinsSearchConfig)
                        : null);

                // The new instance carries the input's Id, so UpdateAsync writes it over the
                // existing row confirmed above rather than inserting one.
                searchConfiguration = await _searchConfigurationRepo.UpdateAsync(searchConfiguration);
            }
            else
            {
                // On create every configuration of the tenant counts, since there is no own row to
                // exclude.
                var existingSearchConfiguration = await _searchConfigurationRepo.FirstOrDefaultAsync(x => x.Name == input.Name && x.TenantId == tenantId);
                if (existingSearchConfiguration != null)
                {
                    throw new UserFriendlyException(L("Ldi.SearchConfiguration.Duplicated"));
                }

                // Example: with no configurations yet the count is 0 and the new one becomes
                // default; with two existing and IsDefault requested, the current default is
                // cleared first; with two existing and IsDefault not requested, the new one is
                // simply not default.
                var cantConfigs = await _searchConfigurationRepo.GetAll()
                                                                .Where(x => x.TenantId == tenantId)
                                                                .CountAsync();
                // The first configuration a tenant creates always becomes its default, whatever
                // the caller sent, so GetDefaultSearchConfiguration has something to return once
                // any exists.
                if (cantConfigs == 0)
                {
                    // The flag is set on the input rather than on the entity because the mapping
                    // below copies it from the input into the new entity.
                    input.IsDefault = true;
                }
                // A new default takes the flag from the old one, so the tenant keeps one default.
                else if (input.IsDefault)
                {
                    // The old default is only marked here; its cleared flag and the new row are
                    // both written by the single SaveChangesAsync at the end of the method.
                    var oldDefault = GetDefaultSearchConfigurationImpl(tenantId);
                    if (oldDefault != null)
                    {
                        oldDefault.IsDefault = false;
                        await _searchConfigurationRepo.UpdateAsync(oldDefault);
                    }
                }

                searchConfiguration = ObjectMapper.Map<SearchConfiguration>(input);
                searchConfiguration.TenantId = tenantId;

                // Same JSON rules as on update: an empty source array and a missing bulletins
                // config are both stored as null.
                searchConfiguration.SerializedSources = (input.Sources != null && input.Sources.Length > 0
                                                            ? JsonSerializer.Serialize(input.Sources)
                                                            : null);
                searchConfiguration.BulletinsSearchConfig = (input.BulletinsSearchConfig != null
                        ? JsonSerializer.Serialize(input.BulletinsSearchConfig)
                        : null);

                searchConfiguration = await _searchConfigurationRepo.InsertAsync(searchConfiguration);
            }

            // The returned DTO is mapped from the saved entity, so it reflects the enforced
            // TenantId and IsDefault rather than what the caller sent.
            await CurrentUnitOfWork.SaveChangesAsync();

            return ObjectMapper.Map<SearchConfigurationDto>(searchConfiguration);
        }

        /// <summary>
        /// Checks stop at the first failure in this order: name, then FactorSimilitud, then
        /// FactorSimilitudInverso, so an input with several problems reports only the first.
        /// </summary>
        private void ValidateEditInput(SearchConfigurationEditInput input)
        {
            if (string.IsNullOrWhiteSpace(input.Name))
            {
                throw new UserFriendlyException(L("Ldi.SearchConfiguration.NameRequired"));
            }

            // Both similarity factors must lie within 1 to 100 inclusive; 0 or 101 is rejected.
            if (input.FactorSimilitud < 1 || input.FactorSimilitud > 100)
            {
                throw new UserFriendlyException(L("Ldi.SearchConfiguration.FactorSimilitudInvalid"));
            }

            if (input.FactorSimilitudInverso < 1 || input.FactorSimilitudInverso > 100)
            {
                throw new UserFriendlyException(L("Ldi.SearchConfiguration.FactorSimilitudInversoInvalid"));
            }
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Tenant.Ui", "Ldi.Tenant.Ui.Config", RequireAllPermissions = true)]
        public async Task DeleteClientSource(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // The tenant filter makes a source of another tenant, or a shared source with a
            // different TenantId, indistinguishable from a missing one.
            var source = await HostSourceRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (source == null)
            {
                throw new UserFriendlyException(L("ClientSource.Val.NotFound"));
            }

            // A foreign key violation on delete means the source is still referenced, and is
            // turned into a readable message; other database errors are rethrown unchanged.
            try
            {
                // SaveChangesAsync is called inside the try because the database reports a
                // referencing row only when the delete is flushed; leaving the flush to the end of
                // the unit of work would raise the error outside this catch.
                await HostSourceRepository.DeleteAsync(source);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException e)
            {
                if (e.IsConstraintException())
                {
                    throw new UserFriendlyException(L("ClientSource.Val.DeleteConstrained"));
                }

                throw;
            }
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Tenant.Ui", "Ldi.Tenant.Ui.Config", RequireAllPermissions = true)]
        public async Task DeleteSearchConfiguration(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var entity = await _searchConfigurationRepo.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (entity == null)
            {
                throw new UserFriendlyException(L("Ldi.SearchConfiguration.NotFound"));
            }

            try
            {
                // Deleting the default hands the flag to the remaining configuration first by
                // name, so the tenant keeps a default while any configuration is left; deleting
                // the last one leaves none.
                if (entity.IsDefault)
                {
                    // Example: with configurations "Alpha" (default), "Beta" and "Gamma", deleting
                    // "Alpha" promotes "Beta", the first remaining one by name.
                    var otherSearchConfig = _searchConfigurationRepo.GetAll()
                                                                    .Where(x => x.TenantId == entity.TenantId && x.Id != entity.Id)
                                                                    .OrderBy(x => x.Name)
                                                                    .FirstOrDefault();
                    if (otherSearchConfig != null)
                    {
                        otherSearchConfig.IsDefault = true;
                        // The promoted row and the deletion are saved together by the single
                        // SaveChangesAsync below, so a failed delete leaves the old default in
                        // place.
                        await _searchConfigurationRepo.UpdateAsync(otherSearchConfig);
                    }
                }

                // A constraint failure on this save is caught below, and the promotion queued
                // above is part of the same failed save.
                await _searchConfigurationRepo.DeleteAsync(entity);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException e)
            {
                if (e.IsConstraintException())
                {
                    throw new UserFriendlyException(L("Ldi.SearchConfiguration.DeleteConstrained"));
                }

                throw;
            }
        }

        [HttpGet]
        public async Task<ClientSourceEditInput> GetClientSourceForEdit(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // Returns the same DTO type that CreateOrUpdateClientSource accepts, so the result can
            // be edited and posted back with its Id.
            var hostSource = await HostSourceRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (hostSource == null)
            {
                throw new UserFriendlyException(L("ClientSource.Val.NotFound"));
            }

            return ObjectMapper.Map<ClientSourceEditInput>(hostSource);
        }

        [HttpPost]
        public async Task<PagedResultDto<ClientSourceListOutput>> GetClientSourcesForUIList(ClientSourceListInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // Rows named CLIENT_OWN_SOURCE are left out of the list. A non-empty Filter matches as
            // a substring of Name, Caption or Description, and a null or empty Filter applies no
            // text filter.
            var query = HostSourceRepository.GetAll()
                                            .Where(x =>  x.Name != "CLIENT_OWN_SOURCE" && x.TenantId == tenantId)
                                            .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Name.Contains(input.Filter) 
                                                                                      || x.Caption.Contains(input.Filter) 
                                                                                      || x.Description.Contains(input.Filter));
            // Example: 35 matching rows with SkipCount 20 and MaxResultCount 10 give a totalCount
            // of 35 and items holding rows 21 to 30 in the requested order.
            var totalCount = await query.CountAsync();
            // Sorting is a dynamic LINQ string from the caller, applied after counting so the
            // total covers every filtered row, not just the page.
            var items = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();

            return new PagedResultDto<ClientSourceListOutput>(
                totalCount,
                ObjectMapper.Map<List<ClientSourceListOutput>>(items)
            );
        }

        /// <summary>
        /// Returns null when the tenant has no default configuration, for example before any
        /// configuration exists.
        /// </summary>
        public Task<SearchConfigurationDto> GetDefaultSearchConfiguration()
        {
            // The lookup runs synchronously and its result is wrapped in an already completed
            // task.
            var searchConfiguration = GetDefaultSearchConfigurationImpl(GetCurrentTenantIdOrCrash());
            if (searchConfiguration != null)
            {
                return Task.FromResult(ObjectMapper.Map<SearchConfigurationDto>(searchConfiguration));
            }

            return Task.FromResult(default(SearchConfigurationDto));
        }

        /// <summary>
        /// Relies on the other methods keeping a single flagged row per tenant; FirstOrDefault
        /// returns that row, or null when the tenant has none.
        /// </summary>
        private SearchConfiguration GetDefaultSearchConfigurationImpl(int tenantId)
        {
            return _searchConfigurationRepo.FirstOrDefault(x => x.TenantId == tenantId && x.IsDefault);
        }

        public async Task<SearchConfigurationEditSettings> GetSearchConfigurationEditSettings(EntityDto input)
        {
            // The returned settings combine the configuration being edited, the tenant's premium
            // feature flags, the sources it may pick and, with bulletins enabled, the bulletin
            // countries.
            var tenantId = GetCurrentTenantIdOrCrash();

            SearchConfiguration entity = null;
            List<HostBulletinsCountryDto> availableHostBulletinsCountries = null;

            // An id of zero or less means a new configuration: no entity is loaded and the
            // returned SearchConfiguration stays null.
            if (input.Id > 0)
            {
                entity = await _searchConfigurationRepo.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (entity == null)
                {
                    throw new UserFriendlyException(L("Ldi.SearchConfiguration.NotFound"));
                }
            }

            // Sources with TenantId 0 are shared and appear next to the tenant's own; Kind is
            // loaded eagerly so each source has it before mapping.
            var availableHostSources = await HostSourceRepository.GetAll()
                                                                 .Include(x => x.Kind)
                                                                 .Where(x => x.IsEnabled
                                                                             && x.Name != "CLIENT_OWN_SOURCE"
                                                                             && (x.TenantId == 0 || x.TenantId == tenantId))
                                                                 .ToListAsync();
            // Feature checks run in memory after loading, because the feature checker cannot be
            // translated into SQL.
            var availableSources = availableHostSources.Where(x => string.IsNullOrWhiteSpace(x.RequiredFeature)
                                                                   || _featureChecker.IsEnabled(tenantId, x.RequiredFeature))
                                                       .OrderBy(x => x.Caption)
                                                       .Select(x => ObjectMapper.Map<HostSourceDto>(x))
                                                       .ToList();

            // Stays null for a new configuration, which tells the caller there is nothing to
            // prefill.
            SearchConfigurationEditInput sconfig = null;
            if (entity != null)
            {
                sconfig = ObjectMapper.Map<SearchConfigurationEditInput>(entity);
                
                // A blank stored list yields an empty array rather than null, so any existing
                // configuration comes back with a Sources array.
                if (string.IsNullOrWhiteSpace(entity.SerializedSources))
                {
                    sconfig.Sources = new HostSourceDto[] { };
                }
                else
                {
                    try
                    {
                        // Example: stored ids 3 and 7 with available sources 3 and 9 give a result
                        // of just source 3; the result follows the caption order of the available
                        // sources, not the stored order.
                        var assigned = JsonSerializer.Deserialize<HostSourceDto[]>(entity.SerializedSources);
                        // Only ids are taken from the stored list; each source is re-read from the
                        // currently available ones, so a source since disabled, removed or no
                        // longer covered by a feature silently drops out.
                        sconfig.Sources = availableSources.Where(x => assigned.Any(y => y.Id == x.Id))
                                                          .ToArray();
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        // Unreadable JSON is treated as no sources rather than failing the whole
                        // request.
                        sconfig.Sources = new HostSourceDto[] { };
                    }
                }

                // A blank or unreadable bulletins setting becomes a fresh default DTO, so an
                // existing configuration always comes back with a non-null BulletinsSearchConfig.
                if (string.IsNullOrWhiteSpace(entity.BulletinsSearchConfig))
                {
                    sconfig.BulletinsSearchConfig = new HostBulletinsSearchConfigurationDto();
                }
                else
                {
                    try
                    {
                        sconfig.BulletinsSearchConfig = JsonSerializer.Deserialize<HostBulletinsSearchConfigurationDto>(entity.BulletinsSearchConfig);
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        sconfig.BulletinsSearchConfig = new HostBulletinsSearchConfigurationDto();
                    }
                }
            }

            // Each flag is a separate awaited feature check run in sequence; the object is both
            // returned to the caller and used below to decide whether countries are loaded.
            var features = new LdiPremiumFeatures
            {
                Boletines = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.Boletines"),
                Informes = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.Informes"),
                Noticias = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.Noticias"),
                PackColombia = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombia"),
                PackColombiaRF = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaRF"),
                PackColombiaRUES = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaRUES"),
                PackColombiaAJ = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaAJ"),
                PackColombiaCCR = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaCCR"),
                PackColombiaBDME = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaBDME"),
                PackColombiaRUAF = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaRUAF"),
                PackColombiaRUCOM = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaRUCOM"),
                PackColombiaDEF = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackColombiaDEF"),
                PackEcuadorPROJUD = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackEcuadorPROJUD"),
                PackEcuadorANTPEN = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackEcuadorANTPEN"),
                PackEcuadorGAFI = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackEcuadorGAFI"),
                PackArgentinaSO = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackArgentinaSO"),
                PackArgentinaDC = await _featureChecker.IsEnabledAsync(tenantId, "Ldi.PremiumFeature.PackArgentinaDC"),
            };

            // Bulletin countries are only loaded with the bulletins feature; without it
            // AvailableBulletinsCountries is null, not an empty list.
            if (features.Boletines)
            {
                availableHostBulletinsCountries = ObjectMapper.Map<List<HostBulletinsCountryDto>>(
                    await _hostBulletinsCountryRepo.GetAll()
                                                   .Where(p => p.IsEnabled)
                                                   .OrderBy(p => p.Name)
                                                   .ToListAsync());
            }

            // AvailableSources is always a list, possibly empty; SearchConfiguration is null for a
            // new configuration and AvailableBulletinsCountries is null without the bulletins
            // feature.
            return new SearchConfigurationEditSettings
            {
                SearchConfiguration = sconfig,
                Features = features,
                AvailableSources = availableSources,
                AvailableBulletinsCountries = availableHostBulletinsCountries
            };
        }

        [HttpGet]
        public async Task<SearchConfigurationOption[]> GetSearchConfigurationOptions()
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // Returns all of the tenant's configurations ordered by name, with no paging or
            // filter.
            var searchConfigs = _searchConfigurationRepo.GetAll()
                                                        .Where(x => x.TenantId == tenantId)
                                                        .OrderBy(x => x.Name);
            return ObjectMapper.Map<SearchConfigurationOption[]>(await searchConfigs.ToArrayAsync());
        }

        [HttpPost]
        public async Task<PagedResultDto<SearchConfigurationDto>> GetSearchConfigurations(SearchConfigurationListInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // A non-empty Filter matches only as a substring of Name; counting comes before
            // sorting and paging, as in the client source list.
            var query = _searchConfigurationRepo.GetAll()
                                                .Where(x => x.TenantId == tenantId)
                                                .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Name.Contains(input.Filter));
            var totalCount = await query.CountAsync();
            var items = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();

            return new PagedResultDto<SearchConfigurationDto>(
                totalCount,
                ObjectMapper.Map<List<SearchConfigurationDto>>(items)
            );
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Tenant.Ui", "Ldi.Tenant.Ui.Config", RequireAllPermissions = true)]
        public async Task SetSearchConfigurationAsDefault(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // Looking up by both id and tenant keeps a caller from flagging another tenant's
            // configuration as default.
            var entity = await _searchConfigurationRepo.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (entity == null)
            {
                throw new UserFriendlyException(L("LdiSearchConfigurationNotFound"));
            }

            // Clears the previous default before flagging this one so that at most one
            // configuration per tenant is marked default; both updates are committed in one save.
            var oldDefault = GetDefaultSearchConfigurationImpl(entity.TenantId);
            // Selecting the configuration that is already default skips the clear step and only
            // re-saves it as default.
            if (oldDefault != null && oldDefault.Id != entity.Id)
            {
                oldDefault.IsDefault = false;
                await _searchConfigurationRepo.UpdateAsync(oldDefault);
            }

            entity.IsDefault = true;
            await _searchConfigurationRepo.UpdateAsync(entity);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Tenant.Ui", "Ldi.Tenant.Ui.Config", RequireAllPermissions = true)]
        public async Task<ClientSourceEditInput> ToggleClientSourceEnabled(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // The tenant filter limits toggling to the tenant's own sources; shared sources with
            // another TenantId come back as not found.
            var source = await HostSourceRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (source == null)
            {
                throw new UserFriendlyException(L("ClientSource.Val.NotFound"));
            }

            // Each call flips the current state, so two calls in a row restore the original value.
            source.IsEnabled = !source.IsEnabled;

            await HostSourceRepository.UpdateAsync(source);
            await CurrentUnitOfWork.SaveChangesAsync();

            // Returns the source after the flip and the save, so the caller sees the new IsEnabled
            // value.
            return ObjectMapper.Map<ClientSourceEditInput>(source);
        }
    }
}

/*
 * Copies the host database's country, state and city records into every distinct tenant database
 * that has its own connection string, inserting rows that are missing and leaving existing ones
 * alone. Host rows are loaded once, then for each tenant database a fresh context walks countries,
 * their states and those states' cities in turn. Records are matched by name within their parent,
 * because generated Ids differ between databases. Each level's tenant Id is fed into the lookups
 * and inserts of the level below. The work runs only on the host side, inside one unit of work.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.Runtime.Security;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Parameterization.Geo;

namespace Peltafen.Compliance.Parameterization
{
    [MultiTenancySide(MultiTenancySides.Host)]
    public class ParametrizationGeoSyncronizationService : IHostDataSyncronizationService
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IRepository<Tenant> _tenantRepository;
        private readonly IRepository<Country, long> _countryRepository;
        private readonly IRepository<State, long> _stateRepository;
        private readonly IRepository<City, long> _cityRepository;
        public ParametrizationGeoSyncronizationService(
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<Tenant> tenantRepository,
            IRepository<Country, long> countryRepository,
            IRepository<State, long> stateRepository,
            IRepository<City, long> cityRepository)
        {
            _unitOfWorkManager = unitOfWorkManager;
            _tenantRepository = tenantRepository;
            _countryRepository = countryRepository;
            _stateRepository = stateRepository;
            _cityRepository = cityRepository;
        }

        public int Order => 100;

        public async Task SyncronizeAcrossDatabasesAsync()
        {
            // These hold the tenant-side Ids of the current country and state; each iteration
            // overwrites them before use.
            long countryId = 0;
            long stateId = 0;
            using (var uow = _unitOfWorkManager.Begin())
            {
                try
                {
                    // Tenants with a null or empty connection string are skipped.
                    var tenants = _tenantRepository.GetAllList(t => t.ConnectionString != null && t.ConnectionString != "");

                    // With no qualifying tenants, the host tables are never read.
                    if (tenants.Count != 0)
                    {
                        var countries = await _countryRepository.GetAll().AsNoTracking().OrderBy(x => x.Id).ToListAsync();
                        var states = await _stateRepository.GetAll().AsNoTracking().OrderBy(x => x.Id).ToListAsync();
                        var cities = await _cityRepository.GetAll().AsNoTracking().OrderBy(x => x.Id).ToListAsync();

                        var connectionStrings = new HashSet<string>();
                        foreach (var tenant in tenants)
                        {
                            // Tenants that share the same stored (still encrypted) connection
                            // string point at one database, so it is processed only once.
                            if (connectionStrings.Contains(tenant.ConnectionString)) continue;
                            var connectionString = SimpleStringCipher.Instance.Decrypt(tenant.ConnectionString);
                            var optionsBuilder = new DbContextOptionsBuilder<ComplianceDbContext>();
                            ComplianceDbContextConfigurer.Configure(optionsBuilder, connectionString);
                            // A new context is built per tenant database and disposed at the end
                            // of this loop iteration.
                            using var _context = new ComplianceDbContext(optionsBuilder.Options);

                            foreach (var country in countries)
                            {
                                // Countries are matched by name alone, so a renamed country is
                                // inserted again rather than updated.
                                var _country = await _context.Countries.AsNoTracking().FirstOrDefaultAsync(x => x.Name == country.Name);
                                if (_country is null)
                                {
                                    var _newCountry = _context.Countries.Add(new Country(country.Name, country.SwiftCode));
                                    // Saved immediately so the generated tenant Id is available
                                    // for the country's states.
                                    await _context.SaveChangesAsync();
                                    countryId = _newCountry.Entity.Id;
                                }
                                else
                                    countryId = _country.Id;

                                // States are filtered by the host country Id, but looked up under
                                // the tenant Id. For example, host state 7 under host country 3 is
                                // searched with CountryId 12 if the tenant's matching country has
                                // Id 12.
                                foreach (var state in states.Where(x => x.CountryId == country.Id))
                                {
                                    var _state = await _context.States.AsNoTracking()
                                        .FirstOrDefaultAsync(x => x.CountryId == countryId && x.Name == state.Name);
                                    if (_state is null)
                                    {
                                        var _newState = _context.States.Add(new State(state.Name, countryId));
                                        await _context.SaveChangesAsync();
                                        // Saved per state so its cities can reference the new
                                        // tenant Id.
                                        stateId = _newState.Entity.Id;
                                    }
                                    else
                                        stateId = _state.Id;

                                    foreach (var city in cities.Where(x => x.StateId == state.Id))
                                    {
                                        var _city = await _context.Cities.AsNoTracking()
                                            .FirstOrDefaultAsync(x => x.StateId == stateId && x.Name == city.Name);
                                        if (_city is null)
                                            _context.Cities.Add(new City(city.Name, stateId, city.ZipCode));
                                    }
                                    // New cities for one state are batched into a single save.
                                    await _context.SaveChangesAsync();
                                }
                            }

                            // Recorded only after the whole database was processed, so a failure
                            // leaves it unmarked.
                            connectionStrings.Add(tenant.ConnectionString);
                        }
                    }
                }
                finally
                {
                    // The unit of work is completed even when an exception escapes, before that
                    // exception propagates.
                    await uow.CompleteAsync();
                }
            }
        }
    }
}

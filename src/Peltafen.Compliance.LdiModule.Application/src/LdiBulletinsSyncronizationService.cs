/*
 * Copies host bulletin reference data (countries with their regions, and terms) into each tenant
 * database that has its own connection string, adding rows that are missing and leaving existing
 * rows unchanged. For each distinct stored connection string it decrypts the value, builds a
 * dedicated ComplianceDbContext outside the unit of work, and compares the host rows against that
 * database. Countries and terms are handled by two independent methods, each with its own unit of
 * work that covers only the host reads. The entry point runs countries first, then terms.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.MultiTenancy;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Runtime.Security;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Marked for the host side; the source rows are read through the host repositories.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Host)]
    public class LdiBulletinsSyncronizationService : IHostDataSyncronizationService
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        private readonly IRepository<Tenant> _tenantRepository;
        private readonly IRepository<HostBulletinsCountry> _hostBulletinsCountryRepository;
        private readonly IRepository<HostBulletinsCountryRegion> _hostBulletinsCountryRegionRepository;
        private readonly IRepository<HostBulletinsTerm> _hostBulletinsTermRepository;

        public LdiBulletinsSyncronizationService(
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<Tenant> tenantRepository,
            IRepository<HostBulletinsCountry> hostBulletinsCountryRepository,
            IRepository<HostBulletinsCountryRegion> hostBulletinsCountryRegionRepository,
            IRepository<HostBulletinsTerm> hostBulletinsTermRepository)
        {
            _unitOfWorkManager = unitOfWorkManager;

            _tenantRepository = tenantRepository;
            _hostBulletinsCountryRepository = hostBulletinsCountryRepository;
            _hostBulletinsCountryRegionRepository = hostBulletinsCountryRegionRepository;
            _hostBulletinsTermRepository = hostBulletinsTermRepository;
        }

        public int Order => 1000;

        public async Task SyncronizeAcrossDatabasesAsync()
        {
            await SyncronizeHostBulletinsCountriesAcrossDatabasesAsync();
            await SyncronizeHostBulletinsTermsAcrossDatabasesAsync();
        }

        public async Task SyncronizeHostBulletinsCountriesAcrossDatabasesAsync()
        {
            // The unit of work covers only the repository reads; tenant writes go through the
            // contexts built below and are saved directly, so completing this unit of work neither
            // commits nor rolls them back.
            using var uow = _unitOfWorkManager.Begin();

            try
            {
                // Tenants with a null or empty connection string are excluded, because they have
                // no separate database to copy into.
                var tenants = _tenantRepository.GetAllList(t => t.ConnectionString != null && t.ConnectionString != "");
                if (tenants.Count > 0)
                {
                    // Host rows are loaded once, untracked and ordered by Id, and then reused for
                    // every tenant database.
                    var hostBulletinsCountries = await _hostBulletinsCountryRepository.GetAll().AsNoTracking().OrderBy(x => x.Id).ToListAsync();
                    var hostBulletinsCountriesRegions = await _hostBulletinsCountryRegionRepository.GetAll().AsNoTracking().OrderBy(x => x.Id).ToListAsync();

                    // Keyed by the encrypted connection string, so each stored value is
                    // synchronized once: for tenants A and B both storing X and tenant C storing
                    // Y, A writes to X, B is skipped and C writes to Y.
                    HashSet<string> specificConnectionStrings = new HashSet<string>();
                    for (int i = 0; i < tenants.Count; i++)
                    {
                        var tenant = tenants[i];
                        if (!specificConnectionStrings.Contains(tenant.ConnectionString))
                        {
                            var connectionString = SimpleStringCipher.Instance.Decrypt(tenant.ConnectionString);
                            var builder = new DbContextOptionsBuilder<ComplianceDbContext>();
                            ComplianceDbContextConfigurer.Configure(builder, connectionString);

                            // One context per distinct database, disposed when this if block ends.
                            using var dbContext = new ComplianceDbContext(builder.Options);

                            foreach (var country in hostBulletinsCountries)
                            {
                                // A tenant country matches a host country by either code or name;
                                // a match is kept as it is, including its IsEnabled flag, and only
                                // a missing country is inserted.
                                var tenantCountry = dbContext.HostBulletinsCountries.FirstOrDefault(x => x.Code == country.Code || x.Name == country.Name);

                                if (tenantCountry == null)
                                {
                                    tenantCountry = new HostBulletinsCountry
                                    {
                                        Code = country.Code,
                                        Name = country.Name,
                                        IsEnabled = country.IsEnabled
                                    };
                                    dbContext.HostBulletinsCountries.Add(tenantCountry);
                                }

                                // Regions are chosen by the host country's Id, but new rows are
                                // linked through the Country navigation to the tenant entity,
                                // because tenant Ids need not equal host Ids; for a newly added
                                // country, the country and its regions are inserted together on
                                // save.
                                foreach (var region in hostBulletinsCountriesRegions.Where(x => x.CountryId == country.Id))
                                {
                                    // Searches the whole tenant region table by code or name and
                                    // queries the database, so only rows that are already saved
                                    // count as existing.
                                    if (dbContext.HostBulletinsCountriesRegions.FirstOrDefault(x => x.Code == region.Code || x.Name == region.Name) == null)
                                    {
                                        dbContext.HostBulletinsCountriesRegions.Add(new HostBulletinsCountryRegion
                                        {
                                            Country = tenantCountry,
                                            Code = region.Code,
                                            Name = region.Name,
                                            IsEnabled = region.IsEnabled
                                        });
                                    }
                                }

                                // Saving after each country makes its inserts visible to the
                                // database queries run for the next country.
                                dbContext.SaveChanges(); 
                            }

                            specificConnectionStrings.Add(tenant.ConnectionString);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when an exception is thrown, after which the exception still reaches
                // the caller; databases already processed keep the rows they saved.
                await uow.CompleteAsync();
            }
        }

        public async Task SyncronizeHostBulletinsTermsAcrossDatabasesAsync()
        {
            using var uow = _unitOfWorkManager.Begin();

            try
            {
                var tenants = _tenantRepository.GetAllList(t => t.ConnectionString != null && t.ConnectionString != "");
                if (tenants.Count > 0)
                {
                    // Terms are loaded once, untracked, and compared with each tenant database by
                    // exact Term value.
                    var hostBulletinsTerms = await _hostBulletinsTermRepository.GetAll().AsNoTracking().OrderBy(x => x.Id).ToListAsync();

                    HashSet<string> specificConnectionStrings = new HashSet<string>();
                    for (int i = 0; i < tenants.Count; i++)
                    {
                        var tenant = tenants[i];
                        if (!specificConnectionStrings.Contains(tenant.ConnectionString))
                        {
                            var connectionString = SimpleStringCipher.Instance.Decrypt(tenant.ConnectionString);
                            var builder = new DbContextOptionsBuilder<ComplianceDbContext>();
                            ComplianceDbContextConfigurer.Configure(builder, connectionString);

                            using var dbContext = new ComplianceDbContext(builder.Options);

                            foreach (var term in hostBulletinsTerms)
                            {
                                // An existing tenant term is left unchanged; only terms missing
                                // from the database are added.
                                var tenantCountry = dbContext.HostBulletinsTerms.Where(x => x.Term == term.Term).FirstOrDefault();
                                if (tenantCountry == null)
                                {
                                    tenantCountry = new HostBulletinsTerm
                                    {
                                        Term = term.Term,
                                        IsEnabled = term.IsEnabled,
                                    };
                                    dbContext.HostBulletinsTerms.Add(tenantCountry);
                                }
                            }
                            // Unlike countries, all new terms for one database are saved in a
                            // single call after the loop.
                            dbContext.SaveChanges();

                            specificConnectionStrings.Add(tenant.ConnectionString);
                        }
                    }
                }
            }
            finally
            {
                await uow.CompleteAsync();
            }
        }
    }
}

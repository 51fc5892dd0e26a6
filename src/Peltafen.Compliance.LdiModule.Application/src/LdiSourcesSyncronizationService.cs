/*
 * Copies the host database's source kinds and host-level sources (TenantId 0) into each tenant
 * database that has its own connection string, and removes a given source or kind from those
 * databases. Each method reads tenants from the host repository, decrypts each stored connection
 * string and opens a ComplianceDbContext on it. Sources and kinds are matched across databases by
 * Name and by Code, not by Id. Source synchronization first runs kind synchronization, because a
 * new source's KindId is taken from the tenant database's kind with the same Code. Nothing is
 * deleted during synchronization.
 */
using Microsoft.EntityFrameworkCore;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.MultiTenancy;
using Abp.Runtime.Security;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.MultiTenancy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Extensions;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Marked for the host side, because the tenant list and the shared sources and kinds are read
    /// from the host database.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Host)]
    public class LdiSourcesSyncronizationService : IHostDataSyncronizationService
    {
        /// <summary>
        /// The unit of work only wraps the reads through the host repositories below. Writes to
        /// tenant databases go through contexts built in each method.
        /// </summary>
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IRepository<Tenant> _tenantRepository;
        private readonly IRepository<HostSource> _hostSourceRepository;
        private readonly IRepository<HostSourceKind> _hostSourceKindRepository;

        public LdiSourcesSyncronizationService(
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<Peltafen.Compliance.MultiTenancy.Tenant> tenantRepository,
            IRepository<HostSource> hostSourceRepository,
            IRepository<HostSourceKind> hostSourceKindRepository)
        {
            _unitOfWorkManager = unitOfWorkManager;
            _tenantRepository = tenantRepository;
            _hostSourceRepository = hostSourceRepository;
            _hostSourceKindRepository = hostSourceKindRepository;
        }

        /// <summary>
        /// The constant 1000 is exposed through IHostDataSyncronizationService. No method here
        /// reads it.
        /// </summary>
        public int Order { get => 1000; }
        public async Task SyncronizeAcrossDatabasesAsync()
        {
            await SyncronizeHostSourcesAcrossDatabasesAsync();
        }

        public async Task SyncronizeHostSourcesAcrossDatabasesAsync()
        {
            // Kinds are synchronized in a separate unit of work that completes before this one
            // begins, so each tenant database gets the host's kinds before any source there looks
            // one up.
            await SyncronizeHostSourceKindsAcrossDatabasesAsync();

            using var uow = _unitOfWorkManager.Begin();

            try
            {
                // Only tenants whose connection string is non-empty are returned, so the loop
                // writes only to databases named by such a string.
                var tenants =  _tenantRepository.GetAllList(t => t.ConnectionString != null && t.ConnectionString != "");

                if(tenants.Count == 0)
                {
                    return;
                }

                // Not tracked, because these rows are only read. Kind is included so its Code can
                // be matched in each tenant database. Ordering by Id makes new rows go in
                // following the host's Id order.
                var hostSources = await _hostSourceRepository.GetAll()
                    .AsNoTracking()
                    .Include(x => x.Kind)
                    .Where(x => x.TenantId == 0)
                    .OrderBy(x => x.Id)
                    .ToListAsync();

                // Keyed by the encrypted connection string. If tenants A and B store the same
                // string X, A's pass adds X and B's pass is skipped.
                var migratedDatabases = new HashSet<string>();

                for (var i = 0; i < tenants.Count; i++)
                {
                    var tenant = tenants[i];
                    if (migratedDatabases.Contains(tenant.ConnectionString))
                    {
                        continue;
                    }

                    // The stored string is decrypted with the default SimpleStringCipher instance
                    // before it is handed to the configurer.
                    var conString = SimpleStringCipher.Instance.Decrypt(tenant.ConnectionString);
                    var optionsBuilder = new DbContextOptionsBuilder<ComplianceDbContext>();

                    ComplianceDbContextConfigurer.Configure(optionsBuilder, conString);

                    using (var context = new ComplianceDbContext(optionsBuilder.Options))
                    {
                        // The tenant database's kinds are loaded once, so each host source's kind
                        // Code can be turned into that database's own Id.
                        var kinds=await context.HostSourceKinds.AsNoTracking().ToListAsync();

                        foreach (var s in hostSources)
                        {
                            var kind = kinds.FirstOrDefault(x => x.Code == s.Kind.Code);
                            // Kind is included so the existing row's kind Code can be compared
                            // with the host's.
                            var entity = await context.HostSources.Include(x => x.Kind).FirstOrDefaultAsync(x => x.Name == s.Name);
                            if (entity == null)
                            {
                                // A new row copies the host fields, including TenantId, which is 0
                                // for every row this query returned.
                                context.HostSources.Add(new HostSource()
                                {
                                    Name = s.Name,
                                    KindId = kind.Id,
                                    Caption = s.Caption,
                                    IsEnabled = s.IsEnabled,
                                    Description = s.Description,
                                    RequiredFeature = s.RequiredFeature,
                                    LogoUrl = s.LogoUrl,
                                    TenantId = s.TenantId
                                });
                            }
                            else
                            {
                                entity.Name = s.Name;
                                entity.Caption = s.Caption;
                                entity.IsEnabled = s.IsEnabled;
                                entity.Description = s.Description;
                                entity.RequiredFeature = s.RequiredFeature;
                                entity.LogoUrl = s.LogoUrl;
                                entity.TenantId = s.TenantId;
                                // KindId is rewritten only when the kind Codes differ. A row whose
                                // kind already matches keeps its local kind Id.
                                if (entity.Kind.Code != s.Kind.Code)
                                {
                                    entity.KindId = kind.Id;
                                }
                                context.HostSources.Update(entity);
                            }
                        }

                        // One save per database after all its sources are staged. If the save
                        // throws, the exception leaves the loop: databases already saved stay
                        // changed and later ones are not touched.
                        await context.SaveChangesAsync();
                    }

                    // Recorded only after a successful save, so a database that fails is not
                    // marked as done.
                    migratedDatabases.Add(tenant.ConnectionString);
                }
            }
            finally
            {
                // Runs on the early return and on exceptions too, completing the unit of work that
                // held the host reads.
                await uow.CompleteAsync();
            }
        }

        /// <summary>
        /// Inserts each host kind missing from a tenant database, matched by Code, and copies
        /// Legend onto kinds that exist. Kinds found only in a tenant database are left as they
        /// are.
        /// </summary>
        public async Task SyncronizeHostSourceKindsAcrossDatabasesAsync()
        {
            using var uow = _unitOfWorkManager.Begin();

            try
            {
                var tenants = _tenantRepository.GetAllList(t => t.ConnectionString != null && t.ConnectionString != "");

                if (tenants.Count == 0)
                {
                    return;
                }

                var hostSourceKinds = await _hostSourceKindRepository.GetAll()
                    .AsNoTracking()
                    .OrderBy(x => x.Id)
                    .ToListAsync();

                var migratedDatabases = new HashSet<string>();

                for (var i = 0; i < tenants.Count; i++)
                {
                    var tenant = tenants[i];
                    if (migratedDatabases.Contains(tenant.ConnectionString))
                    {
                        continue;
                    }
                    var conString = SimpleStringCipher.Instance.Decrypt(tenant.ConnectionString);
                    var optionsBuilder = new DbContextOptionsBuilder<ComplianceDbContext>();

                    ComplianceDbContextConfigurer.Configure(optionsBuilder, conString);

                    using (var context = new ComplianceDbContext(optionsBuilder.Options))
                    {
                        foreach (var k in hostSourceKinds)
                        {
                            // Queried once per host kind, so each database costs one round trip
                            // per kind plus the save.
                            var entity = await context.HostSourceKinds.FirstOrDefaultAsync(x => x.Code == k.Code);
                            if (entity == null)
                            {
                                context.HostSourceKinds.Add(new HostSourceKind()
                                {
                                    Code = k.Code,
                                    Legend = k.Legend,
                                });
                            }
                            else
                            {
                                // Only Legend is copied, since Code is the key that matches the
                                // rows.
                                entity.Legend = k.Legend;
                                context.HostSourceKinds.Update(entity);
                            }
                        }

                        await context.SaveChangesAsync();
                    }

                    migratedDatabases.Add(tenant.ConnectionString);
                }
            }
            finally
            {
                await uow.CompleteAsync();
            }
        }

        /// <summary>
        /// Deletes the source with the same Name from each tenant database that has a connection
        /// string. If the save fails with what IsConstraintException reports as a constraint error,
        /// the source stays in that database and the loop goes on. Other update errors stop the
        /// loop.
        /// </summary>
        public async Task TryRemoveHostSourceAcrossDatabasesAsync(HostSource source)
        {
            // Throws before any tenant or database is read.
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var migratedDatabases = new HashSet<string>();


            var tenants = _tenantRepository.GetAllList(t => t.ConnectionString != null && t.ConnectionString != "");

            for (var i = 0; i < tenants.Count; i++)
            {
                var tenant = tenants[i];
                if (migratedDatabases.Contains(tenant.ConnectionString))
                {
                    continue;
                }
                var conString = SimpleStringCipher.Instance.Decrypt(tenant.ConnectionString);
                var optionsBuilder = new DbContextOptionsBuilder<ComplianceDbContext>();
                ComplianceDbContextConfigurer.Configure(optionsBuilder, conString);


                var context = new ComplianceDbContext(optionsBuilder.Options);     

                // Matched by Name, the same key that synchronization uses.
                var entity = await context.HostSources.FirstOrDefaultAsync(x => x.Name == source.Name);
                if (entity != null)
                {
                    try
                    {
                        context.HostSources.Remove(entity);
                        await context.SaveChangesAsync();
                    }
                    catch (DbUpdateException ex)
                    {
                        // A constraint failure is swallowed, so the other databases are still
                        // tried.
                        if (!ex.IsConstraintException())
                        {
                            // Any other DbUpdateException is raised again and ends the loop over
                            // databases.
                            ex.ReThrow();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the kind with the same Code from each tenant database, in the same way as source
        /// removal. A kind whose removal fails with a constraint error stays in place, and other
        /// update errors stop the loop.
        /// </summary>
        public async Task TryRemoveHostSourceKindAcrossDatabasesAsync(HostSourceKind kind)
        {
            if (kind == null)
            {
                throw new ArgumentNullException(nameof(kind));
            }

            var migratedDatabases = new HashSet<string>();
            var tenants = _tenantRepository.GetAllList(t => t.ConnectionString != null && t.ConnectionString != "");
           
            for (var i = 0; i < tenants.Count; i++)
            {
                var tenant = tenants[i];
                if (migratedDatabases.Contains(tenant.ConnectionString))
                {
                    continue;
                }
                var conString = SimpleStringCipher.Instance.Decrypt(tenant.ConnectionString);
                var optionsBuilder = new DbContextOptionsBuilder<ComplianceDbContext>();
                ComplianceDbContextConfigurer.Configure(optionsBuilder, conString);
             
                var context = new ComplianceDbContext(optionsBuilder.Options);
                // Matched by Code, the same key that kind synchronization uses.
                var entity = await context.HostSourceKinds.FirstOrDefaultAsync(x => x.Code == kind.Code);
                if (entity != null)
                {
                    try
                    {
                        context.HostSourceKinds.Remove(entity);
                        await context.SaveChangesAsync();
                    }
                    catch (DbUpdateException ex)
                    {
                        // Constraint failures are ignored, so a kind that cannot be removed from
                        // one database does not stop removal from the rest.
                        if (!ex.IsConstraintException())
                        {
                            ex.ReThrow();
                        }
                    }
                }
            }
        }
    }
}

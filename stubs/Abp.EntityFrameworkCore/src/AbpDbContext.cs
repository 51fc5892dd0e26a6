// Stand-in for the Abp.EntityFrameworkCore package (not served here): the base DbContext that
// applies ABP's entity concepts (soft delete, tenant filters, audit fields, tenant id, Guid ids).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Abp.Configuration.Startup;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Uow;
using Abp.Linq.Expressions;
using Abp.Runtime.Session;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Abp.EntityFrameworkCore
{
    /// <summary>
    /// Base class for the application's DbContexts. Adds global query filters for
    /// <see cref="ISoftDelete"/>, <see cref="IMustHaveTenant"/> and <see cref="IMayHaveTenant"/>
    /// that follow the data filters of the current unit of work, and fills audit fields,
    /// tenant ids and Guid ids when saving.
    /// </summary>
    public abstract class AbpDbContext : DbContext
    {
        /// <summary>Key of the unit of work item where Abp's HardDelete extensions list entities to remove for real.</summary>
        private const string HardDeleteItemKey = "HardDelete";

        private static readonly MethodInfo ConfigureGlobalFiltersMethodInfo =
            typeof(AbpDbContext).GetMethod(nameof(ConfigureGlobalFilters), BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Session used for audit user ids and, outside a unit of work, the tenant id. Property-injected.</summary>
        public IAbpSession AbpSession { get; set; }

        /// <summary>Gives the current unit of work, whose filters and tenant id the query filters follow. Property-injected.</summary>
        public ICurrentUnitOfWorkProvider CurrentUnitOfWorkProvider { get; set; }

        /// <summary>Creates ids for new entities with a Guid key left empty.</summary>
        public IGuidGenerator GuidGenerator { get; set; }

        /// <summary>Read by ABP's EntityAuditingHelper when it fills the audit user ids. Property-injected.</summary>
        public IMultiTenancyConfig MultiTenancyConfig { get; set; }

        protected AbpDbContext(DbContextOptions options)
            : base(options)
        {
            AbpSession = NullAbpSession.Instance;
            GuidGenerator = SequentialGuidGenerator.Instance;
        }

        /// <summary>The current unit of work, or null outside one (or when the context was created by hand).</summary>
        protected virtual IActiveUnitOfWork CurrentUnitOfWork => CurrentUnitOfWorkProvider?.Current;

        /// <summary>Outside a unit of work the filters are off: the caller filters by hand.</summary>
        protected virtual bool IsSoftDeleteFilterEnabled =>
            CurrentUnitOfWork?.IsFilterEnabled(AbpDataFilters.SoftDelete) == true;

        protected virtual bool IsMustHaveTenantFilterEnabled =>
            CurrentUnitOfWork?.IsFilterEnabled(AbpDataFilters.MustHaveTenant) == true;

        protected virtual bool IsMayHaveTenantFilterEnabled =>
            CurrentUnitOfWork?.IsFilterEnabled(AbpDataFilters.MayHaveTenant) == true;

        /// <summary>The tenant of the current unit of work (as set by SetTenantId), else the session's.</summary>
        protected virtual int? CurrentTenantId => CurrentUnitOfWork != null ? CurrentUnitOfWork.GetTenantId() : AbpSession?.TenantId;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
            {
                if (entityType.BaseType != null || entityType.IsOwned())
                {
                    continue;
                }

                ConfigureGlobalFiltersMethodInfo
                    .MakeGenericMethod(entityType.ClrType)
                    .Invoke(this, new object[] { modelBuilder });
            }
        }

        protected void ConfigureGlobalFilters<TEntity>(ModelBuilder modelBuilder)
            where TEntity : class
        {
            var filter = CreateFilterExpression<TEntity>();
            if (filter != null)
            {
                modelBuilder.Entity<TEntity>().HasQueryFilter(filter);
            }
        }

        protected virtual Expression<Func<TEntity, bool>> CreateFilterExpression<TEntity>()
            where TEntity : class
        {
            Expression<Func<TEntity, bool>> expression = null;

            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<TEntity, bool>> softDeleteFilter =
                    e => !IsSoftDeleteFilterEnabled || !((ISoftDelete)e).IsDeleted;
                expression = softDeleteFilter;
            }

            if (typeof(IMustHaveTenant).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<TEntity, bool>> mustHaveTenantFilter =
                    e => !IsMustHaveTenantFilterEnabled || ((IMustHaveTenant)e).TenantId == CurrentTenantId;
                expression = expression == null ? mustHaveTenantFilter : expression.And(mustHaveTenantFilter);
            }

            if (typeof(IMayHaveTenant).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<TEntity, bool>> mayHaveTenantFilter =
                    e => !IsMayHaveTenantFilterEnabled || ((IMayHaveTenant)e).TenantId == CurrentTenantId;
                expression = expression == null ? mayHaveTenantFilter : expression.And(mayHaveTenantFilter);
            }

            return expression;
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            ApplyAbpConcepts();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            ApplyAbpConcepts();
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        /// <summary>
        /// Fills creation, modification and deletion fields, the tenant id of new entities and empty
        /// Guid ids, and turns the deletion of an <see cref="ISoftDelete"/> entity into an update.
        /// </summary>
        protected virtual void ApplyAbpConcepts()
        {
            if (ChangeTracker.AutoDetectChangesEnabled)
            {
                ChangeTracker.DetectChanges();
            }

            var userId = AbpSession?.UserId;
            var userTenantId = AbpSession?.TenantId;
            var tenantId = CurrentTenantId;

            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                switch (entry.State)
                {
                    case EntityState.Added:
                        CheckAndSetId(entry);
                        SetTenantIdIfNotSet(entry.Entity, tenantId);
                        EntityAuditingHelper.SetCreationAuditProperties(MultiTenancyConfig, entry.Entity, userTenantId, userId, null);
                        break;
                    case EntityState.Modified:
                        EntityAuditingHelper.SetModificationAuditProperties(MultiTenancyConfig, entry.Entity, userTenantId, userId, null);
                        if (entry.Entity is ISoftDelete softDeleted && softDeleted.IsDeleted &&
                            entry.Property(nameof(ISoftDelete.IsDeleted)).IsModified)
                        {
                            EntityAuditingHelper.SetDeletionAuditProperties(MultiTenancyConfig, entry.Entity, userTenantId, userId, null);
                        }
                        break;
                    case EntityState.Deleted:
                        if (entry.Entity is ISoftDelete && !IsHardDeleteEntry(entry, tenantId))
                        {
                            entry.State = EntityState.Modified;
                            ((ISoftDelete)entry.Entity).IsDeleted = true;
                            EntityAuditingHelper.SetModificationAuditProperties(MultiTenancyConfig, entry.Entity, userTenantId, userId, null);
                            EntityAuditingHelper.SetDeletionAuditProperties(MultiTenancyConfig, entry.Entity, userTenantId, userId, null);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// True when Abp's HardDelete/HardDeleteAsync listed this entity in the unit of work's items;
        /// the entry is taken off the list.
        /// </summary>
        protected virtual bool IsHardDeleteEntry(EntityEntry entry, int? tenantId)
        {
            var unitOfWork = CurrentUnitOfWork;
            if (unitOfWork?.Items == null ||
                !unitOfWork.Items.TryGetValue(HardDeleteItemKey, out var value) ||
                value is not ICollection<string> hardDeleteKeys)
            {
                return false;
            }

            var key = EntityHelper.GetHardDeleteKey(entry.Entity, tenantId);
            return hardDeleteKeys.Remove(key);
        }

        protected virtual void CheckAndSetId(EntityEntry entry)
        {
            if (entry.Entity is IEntity<Guid> entity && entity.Id == Guid.Empty)
            {
                entity.Id = GuidGenerator.Create();
            }
        }

        protected virtual void SetTenantIdIfNotSet(object entity, int? tenantId)
        {
            if (!tenantId.HasValue)
            {
                return;
            }

            if (entity is IMustHaveTenant mustHaveTenant && mustHaveTenant.TenantId == 0)
            {
                mustHaveTenant.TenantId = tenantId.Value;
            }
            else if (entity is IMayHaveTenant mayHaveTenant && mayHaveTenant.TenantId == null)
            {
                mayHaveTenant.TenantId = tenantId;
            }
        }
    }
}
